namespace OfficeIntegration.Common.Messaging
{
    /// <summary>
    /// Marks a type that can travel on a MessageBus.
    /// </summary>
    public interface IMessage
    {
    }
}
