/*
 * Notification named statusUpdate whose Contacts array the converter fills, leaving it null if
 * absent.
 */
using CommunicationContract.Model;

namespace Communicator.Model.Notifications
{
  internal class StatusUpdateNotification : CommunicatorNotification
  {
    public override string Notification
    {
      get { return "statusUpdate"; }
    }

    public CommunicatorContact[] Contacts { get; set; }
  }
}
