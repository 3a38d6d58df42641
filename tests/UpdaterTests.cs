/*
 * Integration tests that start the built updater as a separate mono process in a fresh temporary
 * folder, serve update files from a local HTTP listener, and check the resulting profile zip,
 * registry values and printed output. The programs the updater starts each print their own file
 * name, so the output shows which of them ran and in what order. One test uses the updater classes
 * inside this process instead. The registry, the profile folder and the request counter are
 * shared, so each test first sets the state it depends on.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using Xunit;

using com.talnelin.MotorBuddy.BuddyUpdater;
using com.talnelin.MotorBuddy.Model;
using com.talnelin.MotorBuddy.Utility;

// The tests share one HOME (the registry and the profile folder) and one update server; they run one at a time.
public class UpdaterTests
{
    /// <summary>
    /// This is the folder the test assembly runs from. Updater.exe, the shipped zip and the
    /// update-server folder are expected beside it.
    /// </summary>
    private static readonly string s_outDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string s_serverDir = Path.Combine(s_outDir, "update-server");
    private static readonly string s_shippedConfig = Path.Combine(s_outDir, ConfigurationLoader.CONFIG_FILE);
    /// <summary>
    /// Computing this path also creates the profile folder.
    /// </summary>
    private static readonly string s_profileConfig = Path.Combine(ResourceUtility.GetBuddyProfileStorePath(), ConfigurationLoader.CONFIG_FILE);
    /// <summary>
    /// Printed by the program when it runs as update.exe. The same program copied under the
    /// manager's name prints s_managerLine.
    /// </summary>
    private static readonly string s_installerLine = "update.exe (stand-in) ran\n";
    private static readonly string s_managerLine = "i-BuddyManager.exe (stand-in) ran\n";
    /// <summary>
    /// Incremented once per request on the server thread. A test proves that a run made no request
    /// by comparing the count before and after it.
    /// </summary>
    private static int s_requests;

    // The update server of homepage_update: serves the files of stubs/update-server and counts the requests.
    static UpdaterTests()
    {
        // The static constructor runs once before the first test, so a single listener on a fixed
        // port serves every test.
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:18080/");
        listener.Start();
        Thread server = new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Interlocked.Increment(ref s_requests);
                // Only the last path segment is used, so any request path maps to a file of that
                // name in the server folder.
                string file = Path.Combine(s_serverDir, Path.GetFileName(context.Request.Url.AbsolutePath));
                if (File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    // A missing file gets an empty 404 response.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        // A background thread does not keep the process alive, so the endless loop ends together
        // with the test run.
        server.IsBackground = true;
        server.Start();
    }

    // A folder of its own holding Updater.exe and the manager stand-in, and the shipped configuration when withConfig.
    private static string Install(bool withConfig)
    {
        // A random folder name keeps files from earlier runs, such as a downloaded update.exe, out
        // of each new install.
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        File.Copy(Path.Combine(s_outDir, "Updater.exe"), Path.Combine(dir, "Updater.exe"));
        // The server's update.exe is copied under the manager's name. It prints the name it was
        // started as, so the manager and the installer can be told apart in the output.
        File.Copy(Path.Combine(s_serverDir, "update.exe"), Path.Combine(dir, "i-BuddyManager.exe"));
        if (withConfig)
        {
            File.Copy(s_shippedConfig, Path.Combine(dir, ConfigurationLoader.CONFIG_FILE));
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
            // All output is read before WaitForExit, so the child process cannot block on a full
            // pipe while the test waits for it to exit.
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }

    /// <summary>
    /// Returns the bytes of one entry in the profile zip, so tests can compare it with the file the
    /// server holds.
    /// </summary>
    private static byte[] ProfileEntry(string entryName)
    {
        using (ZipArchive zip = ZipFile.OpenRead(s_profileConfig))
        using (MemoryStream content = new MemoryStream())
        {
            zip.GetEntry(entryName).Open().CopyTo(content);
            return content.ToArray();
        }
    }

    [Fact]
    public void StartCopiesShippedConfigurationIntoProfileUnlessActivated()
    {
        // Checked just now: the runs below do not look for updates.
        LocalUpdateSettings.GetSettings().LastUpdateTime = DateTime.Now;
        LocalUpdateSettings.GetSettings().Save();
        // Deleting the profile zip lets the first run show that nothing is copied when the install
        // folder has no shipped zip.
        File.Delete(s_profileConfig);

        Run(Install(false));
        Assert.False(File.Exists(s_profileConfig));

        string dir = Install(true);
        Run(dir);
        Assert.Equal(File.ReadAllBytes(s_shippedConfig), File.ReadAllBytes(s_profileConfig));
        // Copying the configuration also sets Activate to 1.
        Assert.Equal("1", RegistryAccess.GetStringRegistryValue("Activate", null));

        // While Activate is 1, the profile copy is not overwritten, even when its content is not a
        // zip.
        File.WriteAllText(s_profileConfig, "changed");
        Run(dir);
        Assert.Equal("changed", File.ReadAllText(s_profileConfig));

        // Setting Activate to 0 makes the next run copy the shipped zip again and set Activate
        // back to 1.
        RegistryAccess.SetStringRegistryValue("Activate", "0");
        Run(dir);
        Assert.Equal(File.ReadAllBytes(s_shippedConfig), File.ReadAllBytes(s_profileConfig));
        Assert.Equal("1", RegistryAccess.GetStringRegistryValue("Activate", null));
    }

    // A newer package is installed, the manager started, and the next 30 days go without a check.
    [Fact]
    public void UpdateCheckRunsNewerInstallerThenStartsManagerAndWaitsThirtyDays()
    {
        // Installed version 1.0 with an empty last check time makes the run check the server at
        // once, and the server offers a newer package.
        RegistryAccess.SetStringRegistryValue("Version", "1.0");
        RegistryAccess.SetStringRegistryValue("LastUpdateTime", "");
        string dir = Install(true);

        // The installer line comes before the manager line, so the package runs before the manager
        // starts.
        Assert.Equal(s_installerLine + s_managerLine, Run(dir));
        // The downloaded installer lands in the install folder byte for byte as it was served.
        Assert.Equal(File.ReadAllBytes(Path.Combine(s_serverDir, "update.exe")), File.ReadAllBytes(Path.Combine(dir, "update.exe")));
        // The time of the check is stored; the two-minute margin allows for slow runs.
        Assert.True(DateTime.Now - DateTime.Parse(RegistryAccess.GetStringRegistryValue("LastUpdateTime", "")) < TimeSpan.FromMinutes(2));

        int requests = s_requests;
        Assert.Equal(s_managerLine, Run(dir));
        // An unchanged request count shows that the second run did not contact the server.
        Assert.Equal(requests, s_requests);
    }

    // Without an installed version the definitions are refreshed, but no package is fetched.
    // A device the server does not list, ahead of the shipped one, is passed over.
    [Fact]
    public void CheckWithoutInstalledVersionRefreshesModelDefinitionsOnly()
    {
        RegistryAccess.SetStringRegistryValue("Version", "");
        RegistryAccess.SetStringRegistryValue("LastUpdateTime", "");
        RegistryAccess.SetStringRegistryValue("Activate", "1");
        string dir = Install(true);
        File.Delete(s_profileConfig);
        // The profile zip is rebuilt by hand so that other.xml, which holds a device the server
        // does not list, comes before the shipped ibuddy.xml in entry order.
        using (ZipArchive profile = ZipFile.Open(s_profileConfig, ZipArchiveMode.Create))
        using (ZipArchive shipped = ZipFile.OpenRead(s_shippedConfig))
        {
            using (StreamWriter writer = new StreamWriter(profile.CreateEntry("other.xml").Open()))
            {
                writer.Write("<buddyModelDefSet><buddyModelDef modelId=\"other\" vid=\"1130\" pid=\"0099\" version=\"1.0\"/></buddyModelDefSet>");
            }
            using (Stream entry = profile.CreateEntry("ibuddy.xml").Open())
            {
                shipped.GetEntry("ibuddy.xml").Open().CopyTo(entry);
            }
        }

        // Only the manager runs, because no installer is fetched.
        Assert.Equal(s_managerLine, Run(dir));
        Assert.Equal(File.ReadAllBytes(Path.Combine(s_serverDir, "ibuddy.xml")), ProfileEntry("ibuddy.xml"));
        Assert.False(File.Exists(Path.Combine(dir, "update.exe")));
        // LastUpdateTime stays empty, so the next run checks the server again.
        Assert.Equal("", RegistryAccess.GetStringRegistryValue("LastUpdateTime", null));
    }

    // Runs in this process, where the first use of ConfigurationLoader reads the shipped definitions.
    [Fact]
    public void ModelDefinitionIsLocalUnlessForcedAndUnknownDevicesAreIgnored()
    {
        // The shipped zip holds version 1.0 of device 1130/0001, and the server holds 1.1.
        File.Copy(s_shippedConfig, s_profileConfig, true);
        Updater updater = new Updater();
        BuddySettings settings = ConfigurationLoader.GetBuddySettings();

        // An unforced lookup returns the cached local definition. A forced lookup fetches the
        // server's newer definition and replaces the old one in the shared settings.
        Assert.Equal(0, updater.GetModelDefinition("1130", "0001", false).Version.CompareTo(new BuddyVersion("1.0")));
        Assert.Equal(0, updater.GetModelDefinition("1130", "0001", true).Version.CompareTo(new BuddyVersion("1.1")));
        Assert.Equal(0, settings.GetBuddyModelDef("1130", "0001").Version.CompareTo(new BuddyVersion("1.1")));

        // A device only the server knows is fetched, added to the same settings object and written
        // into the profile zip as its own entry.
        BuddyModelDef serverOnly = updater.GetModelDefinition("1130", "0002", true);
        Assert.Equal("ibuddy2", serverOnly.ModelId);
        Assert.Same(serverOnly, settings.GetBuddyModelDef("1130", "0002"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(s_serverDir, "ibuddy2.xml")), ProfileEntry("ibuddy2.xml"));

        // A device the server does not know gives null, and its product id joins the ignored list,
        // so a later unforced lookup also gives null.
        Assert.Null(updater.GetModelDefinition("1130", "0099", true));
        Assert.Contains("0099", LocalUpdateSettings.GetSettings().IgnoredDevicePIDList);
        Assert.Null(updater.GetModelDefinition("1130", "0099", false));
    }

    [Fact]
    public void UpdateSettingsComeFromResourceAndRegistry()
    {
        // The update URL comes from the updater's built-in resources and points at the local
        // listener.
        Assert.Equal("http://localhost:18080/UpdateSettings.xml", LocalUpdateSettings.GetSettings().UpdateUrl);
        DateTime checkTime = new DateTime(2026, 1, 2, 3, 4, 0);
        LocalUpdateSettings.GetSettings().LastUpdateTime = checkTime;
        LocalUpdateSettings.GetSettings().Save();
        // Clearing the value in memory before Load shows that the time really comes back from the
        // registry.
        LocalUpdateSettings.GetSettings().LastUpdateTime = DateTime.MinValue;
        LocalUpdateSettings.GetSettings().Load();
        Assert.Equal(checkTime, LocalUpdateSettings.GetSettings().LastUpdateTime);
    }

    [Fact]
    public void VersionsCompareNumberByNumberAndUnreadableIsZero()
    {
        // 1.0.2 beats 1.0 by having a third part. 1.1 beats 1.0.2 because minor parts are compared
        // before build parts. 1.10 beats 1.9 because the parts are numbers, not text.
        Assert.True(new BuddyVersion("1.0.2").CompareTo(new BuddyVersion("1.0")) > 0);
        Assert.True(new BuddyVersion("1.1").CompareTo(new BuddyVersion("1.0.2")) > 0);
        Assert.True(new BuddyVersion("1.10").CompareTo(new BuddyVersion("1.9")) > 0);
        BuddyVersion none = new BuddyVersion(null);
        Assert.Equal(0, none.Major);
        Assert.Equal(0, none.Minor);
        // Unreadable text and the parameterless constructor both give 0.0, so the two compare as
        // equal.
        Assert.Equal(0, new BuddyVersion("one").CompareTo(new BuddyVersion()));
    }
}
