/*
 * Gives access to the updater's compiled resources and to the per-user profile folder, which is a
 * fixed subfolder of the application-data folder.
 */
using System;
using System.IO;
using System.Resources;

namespace com.talnelin.MotorBuddy.Utility
{
    public static class ResourceUtility
    {
        public static ResourceManager RM
        {
            get { return com.talnelin.MotorBuddy.BuddyUpdater.Properties.Resources.ResourceManager; }
        }

        public static string GetBuddyProfileStorePath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MotorBuddy");
            // The folder is created on every call so that callers can write into it at once; an
            // existing folder is left as it is.
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
