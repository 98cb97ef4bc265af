/*
 * Notification named getContact with a contact, status code and error message; the converter sets
 * each one from the JSON field of matching name.
 */
using CommunicationContract.Model;
using System;

namespace Communicator.Model.Notifications
{
  internal class GetContactNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "getContact"; }
    }

    public CommunicatorContact Contact { get; set; }
    public NotificationStatusCode StatusCode { get; set; }
    public String ErrorMessage {get; set; }
  }
}
