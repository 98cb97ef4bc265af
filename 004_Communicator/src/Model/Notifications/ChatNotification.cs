/*
 * Notification named chat whose email, status code and error message are filled from JSON.
 */
namespace Communicator.Model.Notifications
{
  internal class ChatNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get {return "chat"; }
    }

    public string Email { get; set; }
    public NotificationStatusCode StatusCode { get; set; }
    public string ErrorMessage { get; set; }
  }
}
