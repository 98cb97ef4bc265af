/*
 * Notification named me with a contact, status code and error message; any field missing from the
 * JSON keeps its default value.
 */
using CommunicationContract.Model;

namespace Communicator.Model.Notifications
{
  internal class MeNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "me"; }
    }
    
    public CommunicatorContact Contact { get; set; }
    public NotificationStatusCode StatusCode { get; set; }
    public string ErrorMessage { get; set; }
  }
}
