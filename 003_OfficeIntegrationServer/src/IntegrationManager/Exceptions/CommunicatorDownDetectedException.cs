/*
 * Thrown by Run after a stop that this process forced itself when the communicator went down.
 */
using System;

namespace OfficeIntegrationServer.IntegrationManager.Exceptions
{
    public class CommunicatorDownDetectedException : Exception
    {
        public CommunicatorDownDetectedException() : base("Communicator down detected.")
        { }
    }
}
