/*
 * Installation scope of the communicator: none, per user or all users; None is the default value
 * 0.
 */
namespace OfficeIntegrationServer.IntegrationManager.Installation
{
    public enum CommunicatorInstallationKind
    {
        None = 0,
        PerUser = 1,
        AllUsers = 2
    }
}
