/*
 * Notification with no payload, matched by the name communicationStarted.
 */
namespace Communicator.Model.Notifications
{
  internal class CommunicationStartedNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "communicationStarted"; }
    }
  }
}
