/*
 * Shape handed to the registry serializer to write IntegrationConnectionSettings.
 */
namespace OfficeIntegrationServer.Configuration.Entity
{
    internal class IntegrationConnectionSettingsEntity
    {
        public string IntegrationConnectionSettings { get; set; }
    }
}
