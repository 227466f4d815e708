/*
 * Stores string settings as named values under a fixed per-user key in HKEY_CURRENT_USER. Each
 * call opens the key afresh and disposes it; writes create the key path when it does not exist
 * yet, while reads and deletes report false if it is absent. The Try methods return false on blank
 * names, missing values or any exception, and the plain wrappers discard that result, with
 * GetValue turning a failure into null.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace NotaryRecorder
{
    public static class RegistryHelper
    {
        private const string RegistryPath = @"Software\solroren\NotaryRecorder";

        public static void SetValue(string key, string value)
        {
            TrySetValue(key, value);
        }

        public static string? GetValue(string key)
        {
            return TryGetValue(key, out var value) ? value : null;
        }

        public static void DeleteValue(string key)
        {
            TryDeleteValue(key);
        }

        /// <summary>
        /// A null value is refused rather than written, while an empty string is stored.
        /// </summary>
        public static bool TrySetValue(string key, string value)
        {
            // Defensive: validate arguments and catch security issues so callers don't fail silently/crash
            if (string.IsNullOrWhiteSpace(key) || value == null)
                return false;

            try
            {
                using var registryKey = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (registryKey == null)
                    return false;

                registryKey.SetValue(key, value, RegistryValueKind.String);
                return true;
            }
            catch
            {
                // Swallow exceptions but report failure to callers.
                return false;
            }
        }

        public static bool TryGetValue(string key, out string? value)
        {
            value = null;
            if (string.IsNullOrWhiteSpace(key))
                return false;

            try
            {
                using var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath);
                if (registryKey == null)
                    return false;

                // Use GetValue(..., DoNotExpandEnvironmentNames) to avoid environment expansion surprises
                var obj = registryKey.GetValue(key, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                // A missing value comes back as null and yields false.
                if (obj == null)
                    return false;

                // Non-string values such as DWORDs come back as their ToString text.
                value = obj.ToString();
                return value != null;
            }
            catch
            {
                value = null;
                return false;
            }
        }

        public static bool TryDeleteValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return false;

            try
            {
                // Opened writable, since deleting a value needs write access.
                using var registryKey = Registry.CurrentUser.OpenSubKey(RegistryPath, true);
                if (registryKey == null)
                    return false;

                // Report failure if the value doesn't exist
                if (!registryKey.GetValueNames().Contains(key))
                    return false;

                // Passing false skips the exception for a missing value, as the existence check
                // above has already decided the result.
                registryKey.DeleteValue(key, false);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
