using OfficeIntegration.Common.Messaging;

namespace OfficeIntegrationServer.StateMonitoring.Power.Messages
{
    /// <summary>
    /// Message informs about power resumed.
    /// </summary>
    public class PowerResumedMessage : IMessage
    {
    }
}
