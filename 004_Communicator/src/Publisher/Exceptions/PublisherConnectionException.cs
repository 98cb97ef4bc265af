/*
 * Exception for a failed publisher bind that keeps the ZeroMQ error, so callers can filter on it,
 * as ConnectPublisher does for EADDRINUSE.
 */
using System;
using ZeroMQ;

namespace Communicator.Publisher.Exceptions
{
    internal class PublisherConnectionException : Exception
    {
        public PublisherConnectionException(ZError error)
            : base($"Error occured during binding the endpoint. Error name: {error.Name}, number: {error.Number}, text: {error.Text}")
        {
            Error = error;
        }

        public ZError Error { get; }
    }
}
