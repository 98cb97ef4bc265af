/*
 * Registers, checks and removes the COM type registration and the IM provider registration for the
 * ImProviderInfo it is given. Most operations first work out whether the running assembly sits
 * under a per-user or an all-users communicator installation. That kind then picks between
 * current-user and all-users COM registration. GetIntegrationInstallationState gathers all the
 * checks into an IntegrationInstallationState, which callers read to decide what to do next.
 */
using System;
using System.IO;
using System.Linq;
using Configure;
using Hosting.Internal.Utils;
using NLog;
using OfficeIntegration.Common.Utils.Office;

namespace OfficeIntegrationServer.IntegrationManager.Installation
{
    public class InstallationManager
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the name used in logs, the type registered with COM, and the provider identity
        /// passed to ImProviderRegistrar.
        /// </summary>
        private readonly ImProviderInfo imProviderInfo;

        public InstallationManager(ImProviderInfo imProviderInfo)
        {
            // Checked for null before it is stored, because every method dereferences it.
            Guard.NotNull(imProviderInfo, "imProviderInfo");

            this.imProviderInfo = imProviderInfo;
        }

        public IntegrationInstallationState GetIntegrationInstallationState()
        {
            logger.Info("Checking whether " + imProviderInfo.ApplicationName + " is installed.");
            // Detected once and used twice: to pick which COM registration to test, and as part of
            // the returned state.
            CommunicatorInstallationKind communicatorInstallationKind = GetCommunicatorInstallationKind();

            bool typeRegistered = false;

            switch (communicatorInstallationKind)
            {
                case CommunicatorInstallationKind.AllUsers:
                    typeRegistered = ComRegistrar.IsTypeRegisteredForAllUsers(imProviderInfo.Type);
                    break;

                case CommunicatorInstallationKind.PerUser:
                    typeRegistered = ComRegistrar.IsTypeRegisteredForCurrentUser(imProviderInfo.Type);
                    break;

                // With no matching installation, the type is reported as not registered and COM is
                // not queried.
                case CommunicatorInstallationKind.None:
                    typeRegistered = false;
                    break;
            }

            // This value becomes the state's ImProviderRegisteredForAllUsers, which InstallationOk
            // and both administrator checks read.
            bool imProviderRegistered = ImProviderRegistrar.IsImProviderRegistered(imProviderInfo);
            bool imProviderEnabled = ImProviderRegistrar.IsImProviderEnabled(imProviderInfo);
            bool ourTypeLibRegistered = TypeLibraryRegisterService.IsOurTypeLibraryRegistered();

            IntegrationInstallationState state = new IntegrationInstallationState(imProviderRegistered, typeRegistered,
                imProviderEnabled, ourTypeLibRegistered, communicatorInstallationKind);

            logger.Info($"Integration with IM provider {imProviderInfo.ApplicationName} installation state {state}.");

            return state;
        }

        public void Install()
        {
            logger.Debug("Installing " + imProviderInfo.ApplicationName + ".");

            // When no installation matches, neither COM registration runs, but the IM provider is
            // still registered below.
            switch (GetCommunicatorInstallationKind())
            {
                case CommunicatorInstallationKind.AllUsers:
                    ComRegistrar.RegisterForAllUsers(imProviderInfo.Type);
                    break;

                case CommunicatorInstallationKind.PerUser:
                    ComRegistrar.RegisterForCurrentUser(imProviderInfo.Type);
                    break;
            }

            ImProviderRegistrar.RegisterImProvider(imProviderInfo);

            logger.Debug("Installation of " + imProviderInfo.ApplicationName + " is done.");
        }

        /// <summary>
        /// Registers the COM type for the current user whatever the installation kind is, and skips
        /// IM provider registration.
        /// </summary>
        public void InstallCurrentUserOnly()
        {
            logger.Debug("Installing " + imProviderInfo.ApplicationName + " for current user.");
            ComRegistrar.RegisterForCurrentUser(imProviderInfo.Type);
            logger.Debug("Installation of " + imProviderInfo.ApplicationName + " is done.");
        }

        /// <summary>
        /// The COM type is registered only for an all-users installation; IM provider registration
        /// runs for every kind.
        /// </summary>
        public void InstallAllUsersPartOnly()
        {
            logger.Debug("Installing " + imProviderInfo.ApplicationName + " for all users.");

            switch (GetCommunicatorInstallationKind())
            {
                case CommunicatorInstallationKind.AllUsers:
                    ComRegistrar.RegisterForAllUsers(imProviderInfo.Type);
                    break;
            }

            ImProviderRegistrar.RegisterImProvider(imProviderInfo);

            logger.Debug("Installation of " + imProviderInfo.ApplicationName + " is done.");
        }

        /// <summary>
        /// The current-user IM provider entry is removed first, for every kind.
        /// </summary>
        public void Uninstall()
        {
            logger.Debug("Uninstalling " + imProviderInfo.ApplicationName + ".");
            ImProviderRegistrar.UnRegisterImProviderForCurrentUser(imProviderInfo);

            switch (GetCommunicatorInstallationKind())
            {
                // None is handled like AllUsers, so a process running outside any detected
                // installation still removes the all-users provider entry and the all-users COM
                // registration.
                case CommunicatorInstallationKind.None:
                case CommunicatorInstallationKind.AllUsers:
                    ImProviderRegistrar.UnRegisterImProviderForAllUsers(imProviderInfo);
                    ComRegistrar.UnRegisterForAllUsers(imProviderInfo.Type);
                    break;

                case CommunicatorInstallationKind.PerUser:
                    ComRegistrar.UnRegisterForCurrentUser(imProviderInfo.Type);
                    break;
            }

            // Runs after the switch for every kind.
            TypeLibraryRegisterService.UnRegisterLibraryForUser();

            logger.Debug("Uninstallation of " + imProviderInfo.ApplicationName + " is done.");
        }

        /// <summary>
        /// Leaves all-users registrations alone; the COM type is unregistered only when the
        /// installation kind is PerUser.
        /// </summary>
        public void UninstallCurrentUserOnly()
        {
            logger.Debug("Uninstalling " + imProviderInfo.ApplicationName + " for current user.");
            ImProviderRegistrar.UnRegisterImProviderForCurrentUser(imProviderInfo);

            switch (GetCommunicatorInstallationKind())
            {
                case CommunicatorInstallationKind.PerUser:
                    ComRegistrar.UnRegisterForCurrentUser(imProviderInfo.Type);
                    break;
            }

            TypeLibraryRegisterService.UnRegisterLibraryForUser();

            logger.Debug("Uninstallation of " + imProviderInfo.ApplicationName + " for current user is done.");
        }

        /// <summary>
        /// Delegates to ImProviderRegistrar.SuspendImProvider and leaves the installed
        /// registrations in place.
        /// </summary>
        public void RestorePreviousImProvider()
        {
            logger.Info("Restoring previous IM provider " + imProviderInfo.ApplicationName + ".");
            ImProviderRegistrar.SuspendImProvider(imProviderInfo);
        }

        /// <summary>
        /// Returns the kind of the first installation whose InstallLocation is a case-insensitive
        /// prefix of this assembly's path, or None when nothing matches. For example, an assembly
        /// at C:\Apps\Comm\bin\x.dll matches an install location of C:\Apps\Comm\. The registry is
        /// read again on every call.
        /// </summary>
        private CommunicatorInstallationKind GetCommunicatorInstallationKind()
        {
            CommunicatorInstallationKind installationKind = CommunicatorInstallationKind.None;

            string path = imProviderInfo.Type.Assembly.Location;

            logger.Debug("Detecting communicator instalation kind for " + path + ".");

            var installations = InstallationLookup.LookupInstallations();

            // FirstOrDefault stops the lazy lookup at the first hit, so a per-user location for an
            // earlier product code wins over every later entry.
            InstallationInfo installation = installations.FirstOrDefault(inst => path.StartsWith(inst.Path, StringComparison.OrdinalIgnoreCase));

            if (installation != null)
            {
                installationKind = installation.Kind;
            }

            logger.Debug($"Communicator instalation kind for {path} is {installationKind}.");

            return installationKind;
        }
    }
}
