/*
 * Keeps the updater's local state in one lazily created shared instance: the time of the last
 * completed update check, stored in the registry as an invariant-culture string; the update URL,
 * taken from a resource string; and an in-memory list of device product ids to skip. The private
 * constructor calls Load, so the first GetSettings call reads the registry and later calls reuse
 * that instance.
 */
using System;
using System.Collections.Generic;
using System.Text;

using com.talnelin.MotorBuddy.Utility;

namespace com.talnelin.MotorBuddy.BuddyUpdater
{
    public class LocalUpdateSettings
    {
        private static LocalUpdateSettings s_instance;

        private string m_updateUrl;

        private DateTime m_lastUpdateTime;

        private List<string> m_ignoredDevicePIDList;

        private LocalUpdateSettings()
        {
            m_ignoredDevicePIDList = new List<string>();
            Load();
        }

        public static LocalUpdateSettings GetSettings()
        {
            if (s_instance == null)
            {
                s_instance = new LocalUpdateSettings();
            }
            return s_instance;
        }

        public void Load()
        {
            try
            {
                String updateTimeStr = RegistryAccess.GetStringRegistryValue("LastUpdateTime", "");
                // If the stored string is empty or unparsable, TryParse leaves DateTime.MinValue,
                // which makes the next non-forced update check due at once.
                DateTime.TryParse(updateTimeStr, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out m_lastUpdateTime);
                m_updateUrl = ResourceUtility.RM.GetString("homepage_update");
            }
            catch { }
        }

        public void Save()
        {
            // Only hours and minutes are kept, so a time of 14:05:37 is written as 14:05 and the
            // seconds are dropped.
            RegistryAccess.SetStringRegistryValue("LastUpdateTime", m_lastUpdateTime.ToString("yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture));
        }

        public string UpdateUrl
        {
            get { return this.m_updateUrl; }
        }

        public DateTime LastUpdateTime
        {
            get { return m_lastUpdateTime; }
            set { m_lastUpdateTime = value; }
        }

        public List<String> IgnoredDevicePIDList
        {
            get
            {
                return m_ignoredDevicePIDList;
            }
            set
            {
                m_ignoredDevicePIDList = value;
            }
        }

    }
}
