/*
 * Notification named videoCall whose email, status code and error message the converter fills from
 * JSON.
 */
namespace Communicator.Model.Notifications
{
  internal class VideoCallNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "videoCall"; }
    }
    
    public string Email { get; set; }

    public NotificationStatusCode StatusCode { get; set; }
    public string ErrorMessage { get; set; }
  }
}
