/*
 * Loads the device model definitions once per process from each .xml entry of the profile's
 * configuration zip, and keeps them in one shared static object. It also writes downloaded
 * definition files back into that zip. A later definition replaces an earlier one for the same
 * vendor and product id, so the last entry read wins. Writing to the zip leaves the cached
 * settings unchanged.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.XPath;

using com.talnelin.MotorBuddy.Utility;

namespace com.talnelin.MotorBuddy.Model
{
    // Reads and writes the model definitions in the BuddyConfig.zip of the user's profile folder.
    public static class ConfigurationLoader
    {
        public const string CONFIG_FILE = "BuddyConfig.zip";

        private static BuddySettings s_settings;

        private static string ProfileConfigPath
        {
            get { return Path.Combine(ResourceUtility.GetBuddyProfileStorePath(), CONFIG_FILE); }
        }

        public static BuddySettings GetBuddySettings()
        {
            if (s_settings == null)
            {
                BuddySettings settings = new BuddySettings();
                // OpenRead throws if the profile zip does not exist. Nothing is cached in that
                // case, so a later call tries again.
                using (ZipArchive zip = ZipFile.OpenRead(ProfileConfigPath))
                {
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        // The match ignores case, so an entry named A.XML is read too. Other
                        // entries are skipped.
                        if (!entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        using (Stream stream = entry.Open())
                        {
                            XPathNodeIterator nodes = new XPathDocument(stream).CreateNavigator().Select("//buddyModelDefSet/buddyModelDef");
                            while (nodes.MoveNext())
                            {
                                settings.AddBuddyModelDefinition(new BuddyModelDef(nodes));
                            }
                        }
                    }
                }
                // The settings are stored only after the whole zip has been read, so a failure
                // part way through caches nothing.
                s_settings = settings;
            }
            return s_settings;
        }

        // Writes the entry, or replaces the one of the same name.
        public static void AddNewModelDefinitionToZip(byte[] content, string entryName)
        {
            // Update mode creates the zip if it does not exist yet.
            using (ZipArchive zip = ZipFile.Open(ProfileConfigPath, ZipArchiveMode.Update))
            {
                ZipArchiveEntry oldEntry = zip.GetEntry(entryName);
                // Zip archives allow two entries with the same name, so CreateEntry alone would
                // add a duplicate instead of replacing the old entry.
                if (oldEntry != null)
                {
                    oldEntry.Delete();
                }
                using (Stream stream = zip.CreateEntry(entryName).Open())
                {
                    stream.Write(content, 0, content.Length);
                }
            }
        }
    }
}
