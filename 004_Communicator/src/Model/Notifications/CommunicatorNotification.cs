/*
 * Base of notifications; NotificationLookup uses each Notification value as the key to its
 * concrete class.
 */
namespace Communicator.Model.Notifications
{
  public abstract class CommunicatorNotification
  {
    internal CommunicatorNotification()
    {
    }

    public abstract string Notification { get; }
  }
}
