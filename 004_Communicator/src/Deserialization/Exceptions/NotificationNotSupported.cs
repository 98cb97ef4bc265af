/*
 * Exception thrown when JSON names no notification type or a name with no registered class.
 */
using System;

namespace Communicator.Deserialization.Exceptions
{
  class NotificationNotSupported : Exception
  {
    public NotificationNotSupported(string notification, string json) : base("Notification " + notification + " not supported. Json body " + json + ".")
    {}
  }
}
