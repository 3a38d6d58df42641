/*
 * Reads and writes string values under one fixed subkey of the current user's registry hive.
 */
using System;
using Microsoft.Win32;

namespace com.talnelin.MotorBuddy.Utility
{
    public static class RegistryAccess
    {
        private static readonly string s_keyPath = @"Software\MotorBuddy";

        public static string GetStringRegistryValue(string name, string defaultValue)
        {
            // The subkey is opened read-only and may not exist yet, in which case the default is
            // returned. The default is also returned for a missing value. A value that is not a
            // string makes the cast throw.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(s_keyPath))
            {
                if (key == null)
                {
                    return defaultValue;
                }
                return (string)key.GetValue(name, defaultValue);
            }
        }

        public static void SetStringRegistryValue(string name, string value)
        {
            // CreateSubKey opens the key for writing and creates it first if needed.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(s_keyPath))
            {
                key.SetValue(name, value);
            }
        }
    }
}
