/*
 * Marker message with no data; OfficeStateMonitor consumes it to mark Office down.
 */
namespace OfficeIntegrationServer.StateMonitoring.Office.Messages
{
    using OfficeIntegration.Common.Messaging;

    internal sealed class OfficeNotificationFailedMessage : IMessage
    {
    }
}
