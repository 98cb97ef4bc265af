/*
 * Contract for reading ImProviderInfo, building the OfficeIntegrationConfiguration and saving an
 * integration Endpoint.
 */
namespace OfficeIntegrationServer.Configuration
{
    using CommunicationContract;
    using Configure;

    public interface IConfigurationManager
    {
        ImProviderInfo ImProviderInfo { get; }

        OfficeIntegrationConfiguration BuildOfficeIntegrationConfiguration();

        void SaveIntegrationEndpoint(Endpoint endpoint);
    }
}
