/*
 * Contract exposing whether Office is up as a single read-only flag.
 */
namespace OfficeIntegrationServer.StateMonitoring.Office
{
    public interface IOfficeState
    {
        bool OfficeUp { get; }
    }
}
