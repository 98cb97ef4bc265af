/*
 * Shape handed to the registry serializer to read CommunicatorConnectionSettings.
 */
namespace OfficeIntegrationServer.Configuration.Entity
{
    internal class CommunicatorConnectionSettingsEntity
    {
        public string CommunicatorConnectionSettings { get; set; }
    }
}
