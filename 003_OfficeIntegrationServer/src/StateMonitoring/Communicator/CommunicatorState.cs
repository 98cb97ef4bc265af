/*
 * Communicator connection states; Unknown is 0, the value of an unset field.
 */
namespace OfficeIntegrationServer.StateMonitoring.Communicator
{
    public enum CommunicatorState
    {
        Unknown = 0,
        Connecting = 1,
        Connected = 2,
        ConnectionFailed = 3,
        Ok = 4,
        PingFailed = 5,
        Stopped = 6,
    }
}
