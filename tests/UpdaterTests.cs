using System;
using System.Diagnostics;
using System.IO;
using Xunit;

using com.talnelin.MotorBuddy.BuddyUpdater;
using com.talnelin.MotorBuddy.Model;
using com.talnelin.MotorBuddy.Utility;

// The tests share one HOME (the registry and the profile folder); they run one at a time.
public class UpdaterTests
{
    private static readonly string s_shippedConfig = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationLoader.CONFILE_FILE);
    private static readonly string s_profileConfig = Path.Combine(ResourceUtility.GetBuddyProfileStorePath(), ConfigurationLoader.CONFILE_FILE);

    // A folder of its own holding Updater.exe, and the shipped configuration when withConfig.
    private static string Install(bool withConfig)
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe"), Path.Combine(dir, "Updater.exe"));
        if (withConfig)
        {
            File.Copy(s_shippedConfig, Path.Combine(dir, ConfigurationLoader.CONFILE_FILE));
        }
        return dir;
    }

    // Runs `mono Updater.exe` in dir, as a user starts it; returns what it and the programs it started printed.
    private static string Run(string dir)
    {
        ProcessStartInfo psi = new ProcessStartInfo("mono", "Updater.exe");
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.RedirectStandardOutput = true;
        using (Process p = Process.Start(psi))
        {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    [Fact]
    public void StartCopiesShippedConfigurationIntoProfileUnlessActivated()
    {
        // Checked just now: the runs below do not look for updates.
        LocalUpdateSettings.GetSettings().LastUpdateTime = DateTime.Now;
        LocalUpdateSettings.GetSettings().Save();
        File.Delete(s_profileConfig);

        Run(Install(false));
        Assert.False(File.Exists(s_profileConfig));

        string dir = Install(true);
        Run(dir);
        Assert.Equal(File.ReadAllBytes(s_shippedConfig), File.ReadAllBytes(s_profileConfig));
        Assert.Equal("1", RegistryAccess.GetStringRegistryValue("Activate", null));

        File.WriteAllText(s_profileConfig, "changed");
        Run(dir);
        Assert.Equal("changed", File.ReadAllText(s_profileConfig));

        RegistryAccess.SetStringRegistryValue("Activate", "0");
        Run(dir);
        Assert.Equal(File.ReadAllBytes(s_shippedConfig), File.ReadAllBytes(s_profileConfig));
        Assert.Equal("1", RegistryAccess.GetStringRegistryValue("Activate", null));
    }

    [Fact]
    public void KnownDeviceGetsLocalModelDefinition()
    {
        File.Copy(s_shippedConfig, s_profileConfig, true);
        BuddyModelDef def = new Updater().GetModelDefinition("1130", "0001", false);
        Assert.Equal("ibuddy", def.ModelId);
        Assert.Equal(0, def.Version.CompareTo(new BuddyVersion("1.0")));
    }

    [Fact]
    public void VersionsCompareNumberByNumberAndUnreadableIsZero()
    {
        Assert.True(new BuddyVersion("1.0.2").CompareTo(new BuddyVersion("1.0")) > 0);
        Assert.True(new BuddyVersion("1.1").CompareTo(new BuddyVersion("1.0.2")) > 0);
        Assert.True(new BuddyVersion("1.10").CompareTo(new BuddyVersion("1.9")) > 0);
        BuddyVersion none = new BuddyVersion(null);
        Assert.Equal(0, none.Major);
        Assert.Equal(0, none.Minor);
        Assert.Equal(0, new BuddyVersion("one").CompareTo(new BuddyVersion()));
    }
}
