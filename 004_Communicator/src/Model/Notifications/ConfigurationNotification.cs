/*
 * Notification named configuration carrying a logging flag and status code, which are false and Ok
 * when absent.
 */
namespace Communicator.Model.Notifications
{
  internal class ConfigurationNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "configuration"; }
    }

    public bool DetailedLogging { get; set; }
    public NotificationStatusCode StatusCode { get; set; }
  }
}
