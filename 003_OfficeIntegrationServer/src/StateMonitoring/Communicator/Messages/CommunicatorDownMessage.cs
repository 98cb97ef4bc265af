/*
 * Marker message with no data, published when the communicator is judged unreachable.
 */
namespace OfficeIntegrationServer.StateMonitoring.Communicator.Messages
{
    using OfficeIntegration.Common.Messaging;

    internal sealed class CommunicatorDownMessage : IMessage
    {
    }
}
