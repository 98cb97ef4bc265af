/*
 * Whether a stop came from another process or this one; OtherProcessRequested is the default
 * value.
 */
namespace OfficeIntegrationServer.IntegrationManager
{
    public enum StopReason
    {
        OtherProcessRequested = 0,

        ThisProcessRequested = 1
    }
}
