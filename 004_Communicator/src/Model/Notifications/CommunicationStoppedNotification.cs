/*
 * Notification with no payload, matched by the name communicationStopped.
 */
namespace Communicator.Model.Notifications
{
  internal class CommunicationStoppedNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "communicationStopped"; }
    }
  }
}
