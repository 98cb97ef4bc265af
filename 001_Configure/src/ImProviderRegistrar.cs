/*
 * Manages IM provider registration under Software\IM Providers. Global per-provider keys holding
 * GUID, ProcessName and FriendlyName go under HKLM in both the 32-bit and the 64-bit views. The
 * current user's DefaultIMApp value under HKCU selects the active provider. SetDefaultImProvider
 * saves the previously active provider as PreviousImProvider before switching.
 * ReturnPreviousImProvider, used by suspension and by current-user unregistration, restores that
 * provider only while this provider is still current. Per-user ProcessId and UpAndRunning values
 * live under HKCU\Software\IM Providers\<ApplicationName>. Every key is opened per call and
 * disposed.
 */
namespace Configure
{
    using System;

    using Configure.Exception;

    using Hosting.Internal.Utils;

    using Microsoft.Win32;

    using NLog;

    using OfficeIntegration.Common.Utils;

    public static class ImProviderRegistrar
    {
        public static bool IsImProviderRegistered(ImProviderInfo providerInfo)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));

            // GetGlobalImProviderProcessName returns null when the root, the application key or
            // the value is missing, and Equals then yields false, so both views must hold a
            // matching ProcessName.
            var value32Bit = providerInfo.ExecutableName.Equals(
                GetGlobalImProviderProcessName(
                    providerInfo.ApplicationName
                    , RegistryView.Registry32)
                , StringComparison.OrdinalIgnoreCase);
            var value64Bit = providerInfo.ExecutableName.Equals(
                GetGlobalImProviderProcessName(
                    providerInfo.ApplicationName
                    , RegistryView.Registry64)
                , StringComparison.OrdinalIgnoreCase);

            var result = value32Bit && value64Bit;

            return result;
        }

        public static void SuspendImProvider(ImProviderInfo providerInfo)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));

            // Suspension needs this provider to be the current default. Otherwise it throws, even
            // if the provider's registry keys exist.
            if (IsImProviderEnabled(providerInfo))
            {
                logger.Info($"Suspending of IM provider {providerInfo.ApplicationName} ({providerInfo.DisplayName}).");

                ReturnPreviousImProvider(providerInfo);
            }
            else
            {
                throw new ImProviderNotRegisteredException(providerInfo);
            }
        }

        public static bool IsImProviderEnabled(ImProviderInfo providerInfo)
        {
            logger.Info($"Checking whether IM provider {providerInfo.ApplicationName} enabled.");

            // DefaultIMApp may be missing; the static string.Equals then returns false instead of
            // throwing.
            var currentProvider = GetCurrentImProvider();
            var result = string.Equals(currentProvider
                    , providerInfo.ApplicationName
                    , StringComparison.OrdinalIgnoreCase);

            logger.Info($"IM provider {providerInfo.ApplicationName} {(result ? "enabled" : "disabled")}.");

            return result;
        }

        public static void UnRegisterImProviderForAllUsers(ImProviderInfo providerInfo)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));
            logger.Info($"Unregistering IM provider {providerInfo.ApplicationName} ({providerInfo.DisplayName}).");

            logger.Info($"Deleting IM provider {providerInfo.ApplicationName} from 32 bit registry.");
            // Global unregistration only removes the HKLM keys in both views; it leaves the user's
            // DefaultIMApp and PreviousImProvider untouched.
            using (var root32 = GetGlobalImProviderRoot(RegistryView.Registry32))
            {
                RegistryHelper.SafeDeleteKey(root32, providerInfo.ApplicationName);
            }

            logger.Info($"Deleting IM provider {providerInfo.ApplicationName} from 64 bit registry.");
            using (var root64 = GetGlobalImProviderRoot(RegistryView.Registry64))
            {
                RegistryHelper.SafeDeleteKey(root64, providerInfo.ApplicationName);
            }
        }

        public static void UnRegisterImProviderForCurrentUser(ImProviderInfo providerInfo)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));
            logger.Info($"Unregistering IM provider {providerInfo.ApplicationName} ({providerInfo.DisplayName}).");

            // The default is restored before the per-user key is deleted, so a user whose default
            // was this provider falls back to the saved one.
            ReturnPreviousImProvider(providerInfo);

            logger.Info($"Deleting IM provider {providerInfo.ApplicationName} from current user registry.");
            using (var root = GetCurrentUserImProviderRoot())
            {
                RegistryHelper.SafeDeleteKey(root, providerInfo.ApplicationName);
            }
        }

        public static void RegisterImProvider(ImProviderInfo providerInfo)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));

            logger.Info($"Installing IM provider {providerInfo.ApplicationName} to 32 bit registry.");
            // Registration writes the same three values into both views and does not change the
            // user's default provider.
            using (var root32 = GetGlobalImProviderRoot(RegistryView.Registry32))
            {
                CreateRegistryKeys(providerInfo, root32);
            }

            logger.Info($"Installing IM provider {providerInfo.ApplicationName} to 64 bit registry.");
            using (var root64 = GetGlobalImProviderRoot(RegistryView.Registry64))
            {
                CreateRegistryKeys(providerInfo, root64);
            }
        }

        public static void SetImProviderProcessId(ImProviderInfo providerInfo, int processId)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));
            logger.Info($"Setting application {providerInfo.ApplicationName} up and running within process {processId}.");

            using (var currentUserRoot = GetCurrentUserImProviderRoot())
            {
                if (currentUserRoot != null)
                {
                    // GetCurrentUserImProviderKey opens its own root and creates the provider's
                    // key if it is missing, so the value can be written on a first run.
                    using (var imProviderKey = GetCurrentUserImProviderKey(providerInfo))
                    {
                        imProviderKey.SetValue(@"ProcessId", processId, RegistryValueKind.DWord);
                    }
                }
            }
        }

        public static void SetImProviderUpAndRunningFlag(ImProviderInfo providerInfo, int value)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));
            logger.Info($"Setting Im Provider {providerInfo.ApplicationName} UpAndRunning flag to {value}.");

            using (var imProviderKey = GetCurrentUserImProviderKey(providerInfo))
            {
                imProviderKey.SetValue(@"UpAndRunning", value, RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Acts only when this provider is not already the default. Example: DefaultIMApp "X" and
        /// provider "Y" give PreviousImProvider "X" and DefaultIMApp "Y". When DefaultIMApp is
        /// absent, PreviousImProvider is not written, so any value saved earlier stays.
        /// </summary>
        public static void SetDefaultImProvider(ImProviderInfo providerInfo)
        {
            Guard.NotNull(providerInfo, nameof(providerInfo));

            if (!IsImProviderEnabled(providerInfo))
            {
                logger.Info("Saving previous IM provider.");

                var previousImProvider = GetCurrentImProvider();
                if (previousImProvider != null)
                {
                    if (previousImProvider != providerInfo.ApplicationName)
                    {
                        logger.Info($"Previous IM provider was {previousImProvider}.");
                        SetCustomProperty(PreviousImProviderValueName, previousImProvider);
                        logger.Info("Previous IM provider saved.");
                    }
                }
                else
                {
                    logger.Info("Previous IM provider absent.");
                }

                logger.Info($"Setting current IM provider to {providerInfo.ApplicationName}.");
                SetCurrentImProvider(providerInfo.ApplicationName);
                logger.Info("IM provider set.");
            }
            else
            {
                logger.Info("Need no to change IM provider.");
            }
        }

        private static void ReturnPreviousImProvider(ImProviderInfo providerInfo)
        {
            logger.Info("Returning previous IM provider.");

            // When nothing was saved, previousImProvider is null, and SetCurrentImProvider then
            // writes an empty DefaultIMApp.
            var currentImProvider = GetCurrentImProvider();
            var previousImProvider = GetCustomProperty(PreviousImProviderValueName);

            logger.Info($"Previous IM provider was {previousImProvider}.");

            // The saved PreviousImProvider value is not cleared after it is restored.
            if (providerInfo.ApplicationName.Equals(currentImProvider, StringComparison.OrdinalIgnoreCase))
            {
                SetCurrentImProvider(previousImProvider);
                logger.Info("Previous IM provider set.");
            }
            else
            {
                logger.Warn($"Current im provider differ from {providerInfo.ApplicationName}. Skipping.");
            }
        }

        private static string GetGlobalImProviderProcessName(
            string applicationName
            , RegistryView registryView)
        {
            logger.Info($"Reading IM provider {applicationName}" +
                        $" process name {(registryView == RegistryView.Registry32 ? "32" : "64")} bit registry.");

            // With forceCreate false the root is opened read-only and is never created, and the
            // null-conditional calls carry a missing key through as a null result.
            using (var root = GetGlobalImProviderRoot(registryView, false))
            {
                using (var application = root?.OpenSubKey(applicationName, false))
                {
                    var result = application?.GetValue(@"ProcessName") as string;
                    logger.Info($"IM provider {applicationName} process name is {result} for" +
                                $" {(registryView == RegistryView.Registry32 ? "32" : "64")} bit registry.");
                    return result;
                }
            }
        }

        private static void SetCurrentImProvider(string applicationName)
        {
            logger.Info($"Setting current IM provider to {applicationName}.");

            using (var root = GetCurrentUserImProviderRoot())
            {
                // RegistryKey.SetValue rejects a null value, so a null name is stored as an empty
                // string.
                root.SetValue(@"DefaultIMApp", applicationName ?? string.Empty, RegistryValueKind.String);
            }

            logger.Info($"Current IM provider set to {applicationName}.");
        }

        private static string GetCurrentImProvider()
        {
            logger.Info("Getting current IM provider.");

            using (var root = GetCurrentUserImProviderRoot())
            {
                // Returns null when DefaultIMApp is missing or is not a string value.
                var app = root.GetValue(@"DefaultIMApp") as string;
                logger.Info($"Current IM provider is {app}.");
                return app;
            }
        }

        private static void CreateRegistryKeys(ImProviderInfo providerInfo, RegistryKey imProvidersRoot)
        {
            logger.Info($"Creating registry keys for IM provider {providerInfo.ApplicationName} at {imProvidersRoot}.");

            using (var key = imProvidersRoot.OpenOrCreate(providerInfo.ApplicationName))
            {
                // The GUID is stored braced and upper-case, for example "{0A1B...}" rather than
                // "{0a1b...}".
                key.SetValue(@"GUID", providerInfo.Type.GUID.ToString("B").ToUpper(), RegistryValueKind.String);
                key.SetValue(@"ProcessName", providerInfo.ExecutableName, RegistryValueKind.String);
                key.SetValue(@"FriendlyName", providerInfo.DisplayName, RegistryValueKind.String);
            }

            logger.Info($"Registry keys for IM provider {providerInfo.ApplicationName} at {imProvidersRoot} are created.");
        }

        /// <summary>
        /// Opens HKCU\Software\IM Providers writable, creating it if needed; the caller owns the
        /// returned key and must dispose it.
        /// </summary>
        private static RegistryKey GetCurrentUserImProviderRoot()
        {
            logger.Info("Retrieving user IM providers root registry key.");
            using (var root = Registry.CurrentUser)
            {
                return root.OpenOrCreate(ImProvidersRegistryKeyPath);
            }
        }

        /// <summary>
        /// Only the child key is returned to the caller; the intermediate root is disposed before
        /// the method returns.
        /// </summary>
        private static RegistryKey GetCurrentUserImProviderKey(ImProviderInfo providerInfo)
        {
            logger.Info($"Retrieving user IM provider {providerInfo.ApplicationName} registry key.");
            using (var root = GetCurrentUserImProviderRoot())
            {
                return root.OpenOrCreate(providerInfo.ApplicationName);
            }
        }

        /// <summary>
        /// forceCreate also sets write access. When true, the root is opened writable and created
        /// if missing. When false, it is opened read-only and may be null.
        /// </summary>
        private static RegistryKey GetGlobalImProviderRoot(RegistryView registryView, bool forceCreate = true)
        {
            logger.Info($"Retrieving global IM providers root from {registryView} registry.");
            using (var machineRoot = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView))
            {
                var result = machineRoot.OpenSubKey(ImProvidersRegistryKeyPath, forceCreate);
                if (result == null && forceCreate)
                {
                    result = machineRoot.OpenOrCreate(ImProvidersRegistryKeyPath);
                }

                return result;
            }
        }

        /// <summary>
        /// Custom properties are string values stored directly on the HKCU IM Providers root,
        /// beside DefaultIMApp.
        /// </summary>
        private static string GetCustomProperty(string propertyName)
        {
            Guard.NotNull(propertyName, nameof(propertyName));
            logger.Info($"Getting custom property {propertyName}.");

            using (var root = GetCurrentUserImProviderRoot())
            {
                var result = root.GetValue(propertyName) as string;
                logger.Info($"Custom property {propertyName} value is {result}.");
                return result;
            }
        }

        private static void SetCustomProperty(string propertyName, string propertyValue)
        {
            Guard.NotNull(propertyName, nameof(propertyName));

            logger.Info($"Setting custom property {propertyName} to {propertyValue}.");

            using (var root = GetCurrentUserImProviderRoot())
            {
                root.SetValue(propertyName, propertyValue, RegistryValueKind.String);
            }
        }

        #region Private fields

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Value name under which SetDefaultImProvider saves the provider it replaces and from
        /// which ReturnPreviousImProvider reads it.
        /// </summary>
        private const string PreviousImProviderValueName = "PreviousImProvider";
        private const string ImProvidersRegistryKeyPath = @"Software\IM Providers";

        #endregion
    }
}
