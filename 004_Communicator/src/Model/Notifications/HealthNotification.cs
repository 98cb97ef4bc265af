/*
 * Notification named health whose status code the converter fills from JSON.
 */
namespace Communicator.Model.Notifications
{
  internal class HealthNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "health"; }
    }

    public  NotificationStatusCode StatusCode { get; set; }
  }
}
