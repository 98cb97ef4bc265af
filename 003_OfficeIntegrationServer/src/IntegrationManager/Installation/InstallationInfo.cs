/*
 * Immutable pair of a registry InstallLocation path and whether it was found in the per-user hive
 * or the all-users hive.
 */
namespace OfficeIntegrationServer.IntegrationManager.Installation
{
    public class InstallationInfo
    {
        public InstallationInfo(string path, CommunicatorInstallationKind kind)
        {
            Path = path;
            Kind = kind;
        }

        public string Path { get; }

        public CommunicatorInstallationKind Kind { get; }
    }
}
