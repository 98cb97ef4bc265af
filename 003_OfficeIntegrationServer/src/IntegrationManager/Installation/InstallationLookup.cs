/*
 * Finds communicator install locations by reading the InstallLocation value under HKCU and HKLM
 * Software subkeys, one subkey for each code in a fixed list of product codes. Results are
 * produced lazily through yield. A caller that stops early, such as FirstOrDefault, therefore
 * leaves the later keys unopened.
 */
using System.Collections.Generic;
using Microsoft.Win32;
using NLog;
using OfficeIntegration.Common.Utils;

namespace OfficeIntegrationServer.IntegrationManager.Installation
{
    public static class InstallationLookup
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checked in array order, and for each code the per-user key is read before the all-users
        /// key; this order decides which match a first-match caller sees.
        /// </summary>
        private static readonly string[] ApplicationProductCodes = new string[]
        {
            "9962f338-b12b-54d0-a4f5-eba7ff612061",
            "c77f9299-6e72-55da-a779-2b144b12f627",
            "964a50f1-16e6-52f2-be13-072861cc01e4",
            "06dae1e0-41e0-5ff3-9077-1f144934d406"
        };

        /// <summary>
        /// {0} is replaced by one product code, and the same code fills both templates.
        /// </summary>
        private static readonly string UserInstallationLookupTemplates = @"HKEY_CURRENT_USER\Software\{0}";
        private static readonly string AllUsersInstallationLookupTemplates = @"HKEY_LOCAL_MACHINE\Software\{0}";

        public static IEnumerable<InstallationInfo> LookupInstallations()
        {
            logger.Trace("Looking for installation within Windows Registry.");

            foreach (string applicationProductCode in ApplicationProductCodes)
            {
                string userRegistryKeyPath = string.Format(UserInstallationLookupTemplates, applicationProductCode);
                string allUsersRegistryKeyPath = string.Format(AllUsersInstallationLookupTemplates, applicationProductCode);

                // A null key is handled by the null-conditional below, and the using block
                // disposes the key even when the caller stops enumerating at the yield.
                using (RegistryKey userKey = RegistryHelper.OpenRegistryKey(userRegistryKeyPath, false))
                {
                    // A value that is absent or is not a string becomes null and is skipped.
                    string installationPath = userKey?.GetValue("InstallLocation") as string;

                    if (installationPath != null)
                    {
                        logger.Debug($"Found installation for current user at {installationPath}.");
                        yield return new InstallationInfo(installationPath, CommunicatorInstallationKind.PerUser);
                    }
                }

                // Both hives can match for the same code; two results are then yielded, the
                // per-user one first.
                using (RegistryKey allUsers = RegistryHelper.OpenRegistryKey(allUsersRegistryKeyPath, false))
                {
                    string installationPath = allUsers?.GetValue("InstallLocation") as string;

                    if (installationPath != null)
                    { 
                        logger.Debug($"Found installation for all users at {installationPath}.");
                        yield return new InstallationInfo(installationPath, CommunicatorInstallationKind.AllUsers);
                    }
                }
            }
        }
    }
}
