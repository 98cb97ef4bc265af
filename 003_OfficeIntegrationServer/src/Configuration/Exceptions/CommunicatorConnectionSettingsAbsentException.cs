/*
 * Thrown by ConfigurationManager when the CommunicatorConnectionSettings registry value is missing
 * or empty, always with the same message.
 */
using System;

namespace OfficeIntegrationServer.Configuration.Exceptions
{
    public class CommunicatorConnectionSettingsAbsentException : Exception
    {
        public CommunicatorConnectionSettingsAbsentException() : base("Communicator connection settings are absent.")
        {
        }
    }
}
