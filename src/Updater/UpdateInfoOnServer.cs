using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Net;

using com.talnelin.MotorBuddy.Model;
using com.talnelin.MotorBuddy.Utility;

namespace com.talnelin.MotorBuddy.BuddyUpdater
{
    /// <summary>
    /// Snapshot of the server's update list, downloaded once per process on the first GetSettings
    /// call. Device entries are keyed "vid-pid" and package entries by name.
    /// </summary>
    internal class UpdateInfoOnServer
    {
        Dictionary<string, UpdateInfo> m_modelDefVersionDictionary;

        Dictionary<string, UpdateInfo> m_packageVersionDictionary;

        private static UpdateInfoOnServer s_instance;

        private UpdateInfoOnServer()
        {
            m_modelDefVersionDictionary = new Dictionary<string, UpdateInfo>();
            m_packageVersionDictionary = new Dictionary<string, UpdateInfo>();
            // Load swallows every failure, so a download or parse error leaves the dictionaries
            // empty or partly filled, and affected devices read as unrecognized.
            this.Load();
        }

        internal static UpdateInfoOnServer GetSettings()
        {
            if (s_instance == null)
            {
                s_instance = new UpdateInfoOnServer();
            }
            return s_instance;
        }

        internal bool IsRecognizedDevice(string vid, string pid)
        {
            string deviceId = this.FormatKey(vid, pid);
            return m_modelDefVersionDictionary.ContainsKey(deviceId);
        }

        internal bool IsDeviceDefUpToDate(string vid, string pid, BuddyVersion localVersion)
        {
            if (!this.IsRecognizedDevice(vid, pid))
            {
                // Callers must check IsRecognizedDevice first.
                throw new Exception("Unrecognized device!");
            }
            string deviceId = this.FormatKey(vid, pid);
            UpdateInfo updateInfo = this.m_modelDefVersionDictionary[deviceId];
            // Only a strictly newer server version counts as outdated; an equal or older one is up
            // to date.
            if (updateInfo.Version.CompareTo(localVersion) > 0)
            {
                return false;
            }
            return true;
        }

        internal string GetNewDeviceDefUrl(string vid, string pid, BuddyVersion localVersion)
        {
            if (!this.IsRecognizedDevice(vid, pid))
            {
                return null;
            }

            string deviceId = this.FormatKey(vid, pid);
            UpdateInfo updateInfo = this.m_modelDefVersionDictionary[deviceId];

            // Only retrieve the version that is newer than local one.
            if (updateInfo.Version.CompareTo(localVersion) > 0)
            {
                return updateInfo.Url;
            }

            return null;
        }

        /// <summary>
        /// Returns one of three literals that callers compare against: "UNKNOWN" when the package
        /// is not listed, "NO" when the server has a newer version, and "YES" otherwise.
        /// </summary>
        internal string IsPackageUpToDate(string pkgName, BuddyVersion localVersion)
        {
            if (!m_packageVersionDictionary.ContainsKey(pkgName))
            {
                return "UNKNOWN";
            }
            UpdateInfo updateInfo = this.m_packageVersionDictionary[pkgName];
            if (updateInfo.Version.CompareTo(localVersion) > 0)
            {
                return "NO";
            }
            return "YES";
        }

        internal string GetNewPackageUrl(string pkgName, BuddyVersion localVersion)
        {
            if (!m_packageVersionDictionary.ContainsKey(pkgName))
            {
                return null;
            }
            UpdateInfo updateInfo = this.m_packageVersionDictionary[pkgName];
            if (updateInfo.Version.CompareTo(localVersion) > 0)
            {
                return updateInfo.Url;
            }
            return null;
        }

        private void Load()
        {
            try
            {
                String settingContent = "";
                using (WebClient wc = new WebClient())
                {
                    byte[] result = wc.DownloadData(LocalUpdateSettings.GetSettings().UpdateUrl);
                    settingContent = Encoding.UTF8.GetString(result);
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the document are not
                // fetched.
                doc.XmlResolver = null;
                doc.LoadXml(settingContent);

                XmlNodeList modelNodeList = doc.SelectNodes("//UpdateSettings/device");
                foreach (XmlNode node in modelNodeList)
                {
                    // A missing attribute throws here and aborts the rest of the load.
                    string vid = node.Attributes["vid"].Value;
                    string pid = node.Attributes["pid"].Value;
                    BuddyVersion ver = new BuddyVersion(node.Attributes["version"].Value);
                    string url = node.InnerText;
                    string deviceId = this.FormatKey(vid, pid);

                    // A duplicate vid-pid pair makes Add throw, so every later entry, including
                    // all packages, is skipped.
                    m_modelDefVersionDictionary.Add(deviceId, new UpdateInfo(ver, url));
                }

                XmlNodeList pkgNodeList = doc.SelectNodes("//UpdateSettings/package");
                foreach (XmlNode node in pkgNodeList)
                {
                    string pkgName = node.Attributes["name"].Value;
                    BuddyVersion ver = new BuddyVersion(node.Attributes["version"].Value);
                    string url = node.InnerText;

                    m_packageVersionDictionary.Add(pkgName, new UpdateInfo(ver, url));
                }
            }
            catch { }
        }

        /// <summary>
        /// Example: vid "V1" and pid "P2" give "V1-P2".
        /// </summary>
        private string FormatKey(string vid, string pid)
        {
            return vid + "-" + pid;
        }
    }
}
