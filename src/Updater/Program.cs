/*
 * Starts the updater. It needs a configuration file in the working directory, copies it into the
 * profile store, runs a non-forced update check, and then launches the manager program. The
 * Activate registry value marks that the copy was made. When that value reads 0, which is also the
 * default when it is missing, an existing copy is overwritten.
 */
using System;
using System.Windows.Forms;
using System.IO;

using com.talnelin.MotorBuddy.Utility;
using com.talnelin.MotorBuddy.Model;

namespace com.talnelin.MotorBuddy.BuddyUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Copy configuration file to folder.
            if (!File.Exists(ConfigurationLoader.CONFIG_FILE))
            {
                // Without the source configuration file nothing else runs, not even the manager.
                Environment.Exit(0);
            }
            else
            {
                string bpPath = ResourceUtility.GetBuddyProfileStorePath();
                string finalPath = Path.Combine(bpPath, ConfigurationLoader.CONFIG_FILE);
                if (!File.Exists(finalPath))
                {
                    File.Copy(ConfigurationLoader.CONFIG_FILE, finalPath);
                    RegistryAccess.SetStringRegistryValue("Activate", "1");
                }
                else
                {
                    string activatedStatus = RegistryAccess.GetStringRegistryValue("Activate", "0");
                    if (activatedStatus.Equals("0"))
                    {
                        File.Copy(ConfigurationLoader.CONFIG_FILE, finalPath, true);
                        RegistryAccess.SetStringRegistryValue("Activate", "1");
                    }
                }
            }

            try
            {
                Updater updater = new Updater();
                updater.CheckForProgramUpdates(false);
                updater.StartBuddyManager();
            }
            catch
            {
                // An exception from the update check also skips starting the manager, because both
                // calls share this try block.
                Environment.Exit(0);
            }
        }
    }
}
