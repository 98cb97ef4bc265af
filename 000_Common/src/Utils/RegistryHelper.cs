namespace OfficeIntegration.Common.Utils
{
    using System;
    using System.Collections.Generic;

    using Hosting.Internal.Utils;

    using Microsoft.Win32;

    using NLog;

    public static class RegistryHelper
    {
        /// <summary>
        /// Deletes the key with everything below it; an absent key is no error.
        /// </summary>
        public static void SafeDeleteKey(RegistryKey root, string path)
        {
            Guard.NotNull(root, nameof(root));
            logger.Info($"Deleting registry key {path} at {root}.");
            root.DeleteSubKeyTree(path, false);
        }

        /// <summary>
        /// Opens the sub key for writing, creating it and its parents when absent.
        /// </summary>
        public static RegistryKey OpenOrCreate(this RegistryKey key, string path)
        {
            Guard.NotNull(key, nameof(key));
            return key.OpenSubKey(path, true) ?? key.CreateSubKey(path);
        }

        /// <summary>
        /// Opens a key from its full path, such as HKEY_CURRENT_USER\Software\Name; null when the
        /// key is absent.
        /// </summary>
        public static RegistryKey OpenRegistryKey(string fullPath, bool writable)
        {
            Guard.NotNull(fullPath, nameof(fullPath));
            var separator = fullPath.IndexOf('\\');
            var hiveName = fullPath.Substring(0, Math.Max(separator, 0));
            if (!Hives.TryGetValue(hiveName, out var hive))
            {
                throw new ArgumentException($"Unknown registry hive {hiveName}.", nameof(fullPath));
            }

            using (var root = RegistryKey.OpenBaseKey(hive, RegistryView.Default))
            {
                return root.OpenSubKey(fullPath.Substring(separator + 1), writable);
            }
        }

        #region Private fields

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private static readonly Dictionary<string, RegistryHive> Hives = new Dictionary<string, RegistryHive>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_CURRENT_USER", RegistryHive.CurrentUser },
            { "HKEY_LOCAL_MACHINE", RegistryHive.LocalMachine },
        };

        #endregion
    }
}
