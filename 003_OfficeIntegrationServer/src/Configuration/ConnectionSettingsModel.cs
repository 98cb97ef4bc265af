/*
 * Plain holder for two port numbers and a server key string, with no logic.
 */
namespace OfficeIntegrationServer.Configuration
{
    public class ConnectionSettingsModel
    {
        public int SubscriberPort { get; set; }

        public int PublisherPort { get; set; }

        public string ServerKey { get; set; }
    }
}
