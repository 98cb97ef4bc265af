using Communicator.Model.Notifications;
using System;

namespace Communicator
{
  public interface ISubscriberNotificationListener
  {
    /// <summary>
    /// Called with each notification once it has been deserialized into its concrete type.
    /// </summary>
    void Consume(CommunicatorNotification notification);
  }

  /// <summary>
  /// Receives notifications and passes each one to the listeners that were added.
  /// </summary>
  public interface ISubscriber : IDisposable
  {
    void AddListener(ISubscriberNotificationListener listener);

    //in connect we will create the connection which means we will be able to go listening for notifications
    void Connect(int port, byte[] serverKey, byte[] publicKey, byte[] secretKey);
  }
}
