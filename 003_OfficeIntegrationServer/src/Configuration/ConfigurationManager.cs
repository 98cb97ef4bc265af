/*
 * Loads integration settings from a registry key under HKEY_CURRENT_USER named after the IM
 * provider's application name, and writes the integration endpoint's public key back to that same
 * key. BuildOfficeIntegrationConfiguration deserializes the whole configuration first. It then
 * overwrites the communicator connection with a separate read of that key, which fails with an
 * exception when the connection value is absent.
 */
using Communicator;
using Configure;
using Microsoft.Win32;
using NLog;
using OfficeIntegration.Common.Configuration;
using OfficeIntegrationServer.Configuration.Entity;
using OfficeIntegrationServer.Configuration.Exceptions;

namespace OfficeIntegrationServer.Configuration
{
    public class ConfigurationManager : IConfigurationManager
    {
        /// <summary>
        /// Static, so all instances share it; every read and write below goes through it.
        /// </summary>
        private static readonly WindowsRegistryObjectSerializer registrySerializer =
            new WindowsRegistryObjectSerializer();

        public ImProviderInfo ImProviderInfo => Defaults.ImProviderInfo;

        /// <summary>
        /// Every read and write in this class uses this one subkey, built from the provider's
        /// application name.
        /// </summary>
        private string ConfigurationRegistryNode
            => @"Software\IM Providers\" + ImProviderInfo.ApplicationName;
        
        public OfficeIntegrationConfiguration BuildOfficeIntegrationConfiguration()
        {
            var configuration = registrySerializer.Deserialize<OfficeIntegrationConfiguration>(
                RegistryHive.CurrentUser, ConfigurationRegistryNode, new OfficeIntegrationConfiguration());

            // Replaces whatever the serializer put into Communicator.Connection, so only the value
            // read below counts.
            configuration.Communicator.Connection = ReadCommunicatorClientConfiguration();

            return configuration;
        }

        public void SaveIntegrationEndpoint(CommunicationContract.Endpoint endpoint)
        {
            var communicatorConnectionSettingsEntity = new IntegrationConnectionSettingsEntity
            {
                IntegrationConnectionSettings = endpoint.PublicKey
            };
                
            // Writes to the key that ReadCommunicatorClientConfiguration reads, but into the
            // IntegrationConnectionSettings value rather than CommunicatorConnectionSettings.
            registrySerializer.Serialize(RegistryHive.CurrentUser, ConfigurationRegistryNode,
                communicatorConnectionSettingsEntity);
        }

        private CommunicatorClientConnectionConfiguration ReadCommunicatorClientConfiguration()
        {
            var communicatorConnectionSettingsEntity =
                registrySerializer.Deserialize<CommunicatorConnectionSettingsEntity>(RegistryHive.CurrentUser,
                    ConfigurationRegistryNode);

            // A null entity, a missing value and an empty string all land here, so
            // BuildOfficeIntegrationConfiguration throws instead of returning a configuration
            // without a public key.
            if (string.IsNullOrEmpty(communicatorConnectionSettingsEntity?.CommunicatorConnectionSettings))
            {
                throw new CommunicatorConnectionSettingsAbsentException();
            }

            // The port is fixed at 23250; only the public key comes from the registry.
            return new CommunicatorClientConnectionConfiguration
            {
                CommunicatorPort = 23250,
                CommunicatorPublicKey = communicatorConnectionSettingsEntity.CommunicatorConnectionSettings
            };
        }
    }
}
