/*
 * Empty marker message published before services stop, both at shutdown and on power suspend.
 */
using OfficeIntegration.Common.Messaging;

namespace OfficeIntegrationServer.IntegrationManager.Messages
{
    internal class StopRequestedMessage : IMessage
    {
    }
}
