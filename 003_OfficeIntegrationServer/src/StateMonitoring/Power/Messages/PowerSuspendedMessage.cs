using OfficeIntegration.Common.Messaging;

namespace OfficeIntegrationServer.StateMonitoring.Power.Messages
{
    /// <summary>
    /// Message informs about power suspended.
    /// </summary>
    public class PowerSuspendedMessage : IMessage
    {
    }
}
