/*
 * Logging settings passed along when the configuration changes; it holds only the detailed-logging
 * switch.
 */
namespace CommunicationContract.Model
{
    public class CommunicatorLoggingConfiguration
    {
        public bool DetailedLogging { get; set; }
    }
}
