/*
 * Exception for a failed notification of type T; the message names T, the status code and the
 * error text.
 */
using System;
using Communicator.Model.Notifications;

namespace Communicator.Exceptions
{
  class NotificationFailedException<T> : Exception where T : CommunicatorNotification
  {
    public NotificationFailedException(NotificationStatusCode statusCode, string errorMessage) : base($"Notification of type {typeof(T).Name} has status code {statusCode}. Error message was {errorMessage}")
    {
      
    }
  }
}
