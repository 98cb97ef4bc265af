/*
 * Notification outcome; Ok is the default value, so a missing status reads as Ok.
 */
namespace Communicator.Model.Notifications
{
  enum NotificationStatusCode
  {
    Ok,
    ContactNotFound
  }
}
