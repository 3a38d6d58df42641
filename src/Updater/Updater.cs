/*
 * Checks for program updates and fetches newer device model definitions from the update server.
 * CheckForProgramUpdates is throttled by the LastUpdateTime of the LocalUpdateSettings singleton.
 * It first refreshes every known model through RetrieveLatestDefinitionsForAllExistingModels,
 * GetModelDefinition and GetNewerModelDefinitionFromServer. It then compares the installed version
 * with the server's and runs a downloaded installer. Downloaded definitions are added to
 * ConfigurationLoader's shared settings and zip. Product ids with no definition anywhere go into
 * the ignored list. Each public entry point first checks for administrator rights.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using com.talnelin.MotorBuddy.Utility;
using com.talnelin.MotorBuddy.Model;

namespace com.talnelin.MotorBuddy.BuddyUpdater
{
    /// <summary>
    /// Pairs a version with the URL it can be fetched from.
    /// </summary>
    class UpdateInfo
    {
        private BuddyVersion m_version;
        public BuddyVersion Version
        {
            get { return m_version; }
            set { m_version = value; }
        }

        private string m_url;
        public string Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public UpdateInfo(BuddyVersion version, string url)
        {
            m_version = version;
            m_url = url;
        }
    }

    public class Updater
    {
        /// <summary>
        /// Relative file names, resolved against the directory of the running executable.
        /// </summary>
        private static readonly string s_updateFilePath = "update.exe";
        private static readonly string s_iBuddyProgramPath = "i-BuddyManager.exe";
        /// <summary>
        /// Minimum gap between non-forced checks, compared with the time elapsed since
        /// LastUpdateTime.
        /// </summary>
        private static readonly int s_daysBetweenUpdates = 30;

        /// <summary>
        /// Throws for non-administrators. A non-forced call returns an existing local definition
        /// without contacting the server. A forced call asks the server for anything newer than the
        /// local version and falls back to the local definition. For example, with local 1.2 and
        /// nothing newer on the server, the 1.2 definition comes back. Null means no definition
        /// exists anywhere.
        /// </summary>
        public BuddyModelDef GetModelDefinition(string vid, string pid, bool isForcedCheckFromServer)
        {
            if (!this.IsAdministrator())
            {
                throw new Exception("Insufficient permission to update.");
            }
            BuddyModelDef result = null;
            BuddyModelDef localDef = ConfigurationLoader.GetBuddySettings().GetBuddyModelDef(vid, pid);
            if (localDef != null)
            {
                if (!isForcedCheckFromServer)
                {
                    return localDef;
                }
            }
            BuddyVersion localVersionNumber;
            if (localDef != null)
            {
                localVersionNumber = localDef.Version;
            }
            else
            {
                // With no local definition, a default-constructed version is sent as the current
                // one.
                localVersionNumber = new BuddyVersion();
            }
            if (isForcedCheckFromServer)
            {
                result = this.GetNewerModelDefinitionFromServer(vid, pid, localVersionNumber);
                if (result == null)
                {
                    // When the server had nothing newer, any local definition matching both vendor
                    // and product id is used.
                    foreach (BuddyModelDef def in ConfigurationLoader.GetBuddySettings().BuddyModelDefinitions)
                    {
                        if (def.VendorId.Equals(vid) && def.ProductId.Equals(pid))
                        {
                            result = def;
                            break;
                        }
                    }
                    // A product id with no definition anywhere is marked as ignored, so later
                    // non-forced calls return null without a server request.
                    if (result == null)
                    {
                        LocalUpdateSettings.GetSettings().IgnoredDevicePIDList.Add(pid);
                        LocalUpdateSettings.GetSettings().Save();
                    }
                }
                else
                {
                    // A successful download clears any earlier ignore mark for this product id.
                    if (LocalUpdateSettings.GetSettings().IgnoredDevicePIDList.Contains(pid))
                    {
                        LocalUpdateSettings.GetSettings().IgnoredDevicePIDList.Remove(pid);
                    }
                }
                return result;
            }

            // Reached only when the call is non-forced and no local definition exists.
            if (LocalUpdateSettings.GetSettings().IgnoredDevicePIDList.Contains(pid))
            {
                return null;
            }

            result = this.GetNewerModelDefinitionFromServer(vid, pid, localVersionNumber);
            if (result == null)
            {
                foreach (BuddyModelDef def in ConfigurationLoader.GetBuddySettings().BuddyModelDefinitions)
                {
                    if (def.VendorId.Equals(vid) && def.ProductId.Equals(pid))
                    {
                        result = def;
                        break;
                    }
                }
                if (result == null)
                {
                    LocalUpdateSettings.GetSettings().IgnoredDevicePIDList.Add(pid);
                    LocalUpdateSettings.GetSettings().Save();
                }
            }
            return result;
        }

        /// <summary>
        /// Forces a lookup only for models that the server recognizes and reports as out of date.
        /// Non-administrators return silently. Exceptions from GetModelDefinition propagate to the
        /// caller.
        /// </summary>
        public void RetrieveLatestDefinitionsForAllExistingModels()
        {
            if (!this.IsAdministrator())
            {
                return;
            }
            foreach (BuddyModelDef localDef in ConfigurationLoader.GetBuddySettings().BuddyModelDefinitions)
            {
                if (UpdateInfoOnServer.GetSettings().IsRecognizedDevice(localDef.VendorId, localDef.ProductId)
                    && !UpdateInfoOnServer.GetSettings().IsDeviceDefUpToDate(localDef.VendorId, localDef.ProductId, localDef.Version))
                {
                    this.GetModelDefinition(localDef.VendorId, localDef.ProductId, true);
                }
            }
        }

        /// <summary>
        /// Returns null when the server info is missing, no newer URL is given, no model node is
        /// found, or any download or parse error occurs, because errors are swallowed. On success,
        /// the definition is registered in memory and stored in the zip.
        /// </summary>
        private BuddyModelDef GetNewerModelDefinitionFromServer(string vid, string pid, BuddyVersion currentVersion)
        {
            if (!this.IsAdministrator())
            {
                throw new Exception("Insufficient permission to update.");
            }
            if (UpdateInfoOnServer.GetSettings() == null)
            {
                return null;
            }
            string updateUrl = UpdateInfoOnServer.GetSettings().GetNewDeviceDefUrl(vid, pid, currentVersion);
            if (updateUrl == null)
            {
                return null;
            }
            using (WebClient wc = new WebClient())
            {
                try
                {
                    byte[] result = wc.DownloadData(updateUrl);
                    using (MemoryStream buffer = new MemoryStream(result))
                    {
                        System.Xml.XmlReaderSettings readerSettings = new System.Xml.XmlReaderSettings();
                        // DTDs are ignored, and with no resolver set, the reader fetches no
                        // external resources.
                        readerSettings.DtdProcessing = System.Xml.DtdProcessing.Ignore;
                        readerSettings.XmlResolver = null;
                        using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(buffer, readerSettings))
                        {
                            System.Xml.XPath.XPathDocument doc = new System.Xml.XPath.XPathDocument(reader);
                            System.Xml.XPath.XPathNavigator nav = doc.CreateNavigator();
                            System.Xml.XPath.XPathNodeIterator nodes = nav.Select("//buddyModelDefSet/buddyModelDef");
                            // Only the first matching node is used.
                            if (nodes.Count > 0)
                            {
                                nodes.MoveNext();
                                BuddyModelDef newDef = new BuddyModelDef(nodes);
                                ConfigurationLoader.GetBuddySettings().AddBuddyModelDefinition(newDef);
                                // The raw downloaded bytes are stored under the model id.
                                ConfigurationLoader.AddNewModelDefinitionToZip(result, newDef.ModelId + ".xml");
                                return newDef;
                            }
                        }
                    }
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Returns 0 when the check is skipped or the program is already current. Returns -1 when
        /// the installed version or the server status is unknown, or when the installer fails.
        /// Returns 1 after an installer has run.
        /// </summary>
        public int CheckForProgramUpdates(bool isForcedCheckFromServer)
        {
            if (!this.IsAdministrator())
            {
                return 0;
            }
            if (!isForcedCheckFromServer)
            {
                // For example, a check 10 days ago gives 10 < 30, so the method returns 0 without
                // contacting the server.
                TimeSpan timeSpan = DateTime.Now - LocalUpdateSettings.GetSettings().LastUpdateTime;
                if (timeSpan < TimeSpan.FromDays(s_daysBetweenUpdates))
                {
                    return 0;
                }
            }

            if (UpdateInfoOnServer.GetSettings() == null)
            {
                return 0;
            }

            try
            {
                // Definition errors are swallowed so that the program version check still runs.
                this.RetrieveLatestDefinitionsForAllExistingModels();
            }
            catch { }

            string installedVersion = RegistryAccess.GetStringRegistryValue("Version", null);
            BuddyVersion currentVersionNumber = new BuddyVersion(installedVersion);
            // A 0.0 version counts as unknown, and the time is not stamped, so the next run
            // retries.
            if (currentVersionNumber.Major == 0 && currentVersionNumber.Minor == 0)
            {
                return -1;
            }
            string isUpToDate = UpdateInfoOnServer.GetSettings().IsPackageUpToDate("ibuddycore", currentVersionNumber);
            if ("NO".Equals(isUpToDate))
            {
                using (WebClient wc = new WebClient())
                {
                    try
                    {
                        // The package URL is requested with a default-constructed version rather
                        // than the installed one.
                        byte[] result = wc.DownloadData(UpdateInfoOnServer.GetSettings().GetNewPackageUrl("ibuddycore", new BuddyVersion()));
                        string updatePath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), s_updateFilePath);
                        using (FileStream fs = new FileStream(updatePath, FileMode.Create))
                        {
                            fs.Write(result, 0, result.Length);
                        }
                        ProcessStartInfo psi = new ProcessStartInfo(updatePath);
                        psi.UseShellExecute = false;
                        Process p = Process.Start(psi);
                        // Blocks until the installer ends. The manager is started only after that.
                        p.WaitForExit();
                    }
                    catch
                    {
                        return -1;
                    }
                }
            }
            else if ("UNKNOWN".Equals(isUpToDate))
            {
                // This is unknown. We will download this update next time.
                return -1;
            }
            else if ("YES".Equals(isUpToDate))
            {
                // Stamping the time delays the next non-forced check by 30 days.
                LocalUpdateSettings.GetSettings().LastUpdateTime = DateTime.Now;
                LocalUpdateSettings.GetSettings().Save();
                return 0;
            }
            // Reached after the installer exits, or when the status is none of the three known
            // strings.
            LocalUpdateSettings.GetSettings().LastUpdateTime = DateTime.Now;
            LocalUpdateSettings.GetSettings().Save();
            return 1;
        }

        /// <summary>
        /// Launches the manager from the executable's directory without waiting for it, and ignores
        /// any start failure.
        /// </summary>
        internal void StartBuddyManager()
        {
            try
            {
                string managerPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), s_iBuddyProgramPath);
                ProcessStartInfo psi = new ProcessStartInfo(managerPath);
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch { }
        }

        private bool IsAdministrator()
        {
            // When SystemInformation.Secure is false, the check is skipped and the caller is
            // treated as an administrator.
            if (SystemInformation.Secure)
            {
                using (System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent())
                {
                    System.Security.Principal.WindowsPrincipal p = new System.Security.Principal.WindowsPrincipal(id);
                    return p.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
                }
            }
            else
            {
                return true;
            }
        }
    }
}
