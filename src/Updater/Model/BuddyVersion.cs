/*
 * Wraps System.Version so that device definitions can be ordered by version. Comparison goes part
 * by part as numbers, so 1.10 is newer than 1.9.
 */
using System;

namespace com.talnelin.MotorBuddy.Model
{
    public class BuddyVersion : IComparable<BuddyVersion>
    {
        /// <summary>
        /// This is never null, because the constructor falls back to 0.0 when parsing fails.
        /// </summary>
        private Version m_version;

        public BuddyVersion() : this(null)
        {
        }

        // Null, empty or unreadable text is version 0.0.
        public BuddyVersion(string version)
        {
            if (!Version.TryParse(version, out m_version))
            {
                m_version = new Version(0, 0);
            }
        }

        public int Major
        {
            get { return m_version.Major; }
        }

        public int Minor
        {
            get { return m_version.Minor; }
        }

        public int CompareTo(BuddyVersion other)
        {
            // When the shared parts are equal, the version with more parts ranks higher, so 1.0.2
            // is above 1.0.
            return m_version.CompareTo(other.m_version);
        }
    }
}
