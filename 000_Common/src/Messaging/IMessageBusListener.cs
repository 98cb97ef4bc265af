namespace OfficeIntegration.Common.Messaging
{
    /// <summary>
    /// Receives the messages of one type published on a bus it was added to.
    /// </summary>
    public interface IMessageBusListener<in T> where T : IMessage
    {
        void Consume(T message);
    }
}
