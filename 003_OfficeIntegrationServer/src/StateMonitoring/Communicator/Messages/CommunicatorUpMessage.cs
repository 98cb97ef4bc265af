/*
 * Marker message with no data, published when a communicator ping succeeds after a non-Ok state.
 */
namespace OfficeIntegrationServer.StateMonitoring.Communicator.Messages
{
    using OfficeIntegration.Common.Messaging;

    internal sealed class CommunicatorUpMessage : IMessage
    {
    }
}
