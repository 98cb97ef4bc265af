/*
 * Snapshot of the installation checks, plus derived flags that say whether install or uninstall
 * still needs administrator or user action. All stored values are fixed at construction, and the
 * derived properties are recomputed from them on each read.
 */
namespace OfficeIntegrationServer.IntegrationManager.Installation
{
    public class IntegrationInstallationState
    {
        /// <summary>
        /// InstallationManager passes the result of ImProviderRegistrar.IsImProviderRegistered as
        /// the first argument.
        /// </summary>
        public IntegrationInstallationState(bool imProviderRegisteredForAllUsers, bool typeRegistered, bool imProviderEnabled, bool ourTypeLibRegistered, CommunicatorInstallationKind communicatorInstallationKind)
        {
            ImProviderRegisteredForAllUsers = imProviderRegisteredForAllUsers;
            TypeRegistered = typeRegistered;
            ImProviderEnabled = imProviderEnabled;
            OurTypeLibRegistered = ourTypeLibRegistered;
            CommunicatorInstallationKind = communicatorInstallationKind;
        }

        public bool ImProviderRegisteredForAllUsers { get; }

        public bool TypeRegistered { get; }

        public CommunicatorInstallationKind CommunicatorInstallationKind { get; }

        public bool ImProviderEnabled { get; }

        public bool OurTypeLibRegistered { get; }

        /// <summary>
        /// True only when both the COM type and the IM provider are registered; Run refuses to
        /// start otherwise.
        /// </summary>
        public bool InstallationOk => TypeRegistered && ImProviderRegisteredForAllUsers;

        /// <summary>
        /// An unregistered provider on its own needs an administrator. An unregistered type adds
        /// that need only for an all-users installation. For example, a registered provider with an
        /// unregistered type gives false for kind PerUser and true for kind AllUsers.
        /// </summary>
        public bool IsAdministratorActionRequiredForInstall
        {
            get
            {
                bool administratorActionRequired = !ImProviderRegisteredForAllUsers;

                administratorActionRequired |= !TypeRegistered &&
                                               CommunicatorInstallationKind == CommunicatorInstallationKind.AllUsers;

                return administratorActionRequired;
            }
        }

        /// <summary>
        /// True only for an unregistered type under a per-user installation; provider registration
        /// is not considered.
        /// </summary>
        public bool IsUserActionRequiredForInstall
        {
            get
            {
                bool userActionRequired =
                    !TypeRegistered &&
                    CommunicatorInstallationKind == CommunicatorInstallationKind.PerUser;

                return userActionRequired;
            }
        }

        /// <summary>
        /// The final AND applies the kind to both earlier flags, so the result is (provider
        /// registered or type registered) and kind AllUsers. For example, a registered provider
        /// with kind None gives false.
        /// </summary>
        public bool IsAdministratorActionRequiredForUninstall
        {
            get
            {
                bool administratorActionRequired = ImProviderRegisteredForAllUsers;
                administratorActionRequired |= TypeRegistered;
                administratorActionRequired &= CommunicatorInstallationKind == CommunicatorInstallationKind.AllUsers;

                return administratorActionRequired;
            }
        }

        /// <summary>
        /// Any one of three conditions is enough: a registered type under a per-user installation,
        /// an enabled provider, or our type library being registered. For example, kind AllUsers
        /// with the provider enabled still gives true.
        /// </summary>
        public bool IsUserActionRequiredForUninstall
        {
            get
            {
                bool userActionRequired = TypeRegistered
                                          && CommunicatorInstallationKind == CommunicatorInstallationKind.PerUser;

                userActionRequired |= ImProviderEnabled;

                userActionRequired |= OurTypeLibRegistered;

                return userActionRequired;
            }
        }

        /// <summary>
        /// Used by the log line in InstallationManager; lists every stored flag and the
        /// installation kind.
        /// </summary>
        public override string ToString()
        {
            return "IM provider " + (ImProviderRegisteredForAllUsers ? "installed" : "not installed") +
                   " for all users. IM provider " + (ImProviderEnabled ? "enabled" : "disabled") +
                   ". Our type lib is " + (OurTypeLibRegistered ? "registered" : "not registered") +
                   ". Type is " + (TypeRegistered ? "registered" : "not registered") + ". " +
                   $"Communicator installation kind is {CommunicatorInstallationKind}.";
        }
    }
}
