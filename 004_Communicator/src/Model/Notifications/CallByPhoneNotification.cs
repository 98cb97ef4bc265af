/*
 * Notification named callByPhone with an email, status code and error message that the converter
 * fills from JSON.
 */
namespace Communicator.Model.Notifications
{
  internal class CallByPhoneNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get {return "callByPhone"; }
    }

    public string Email { get; set; }
    public NotificationStatusCode StatusCode { get; set; }
    public string ErrorMessage { get; set; }
  }
}
