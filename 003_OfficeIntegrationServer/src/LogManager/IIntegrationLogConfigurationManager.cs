/*
 * Contract for switching integration logging between detailed and normal settings.
 */
namespace OfficeIntegrationServer.LogManager
{
    public interface IIntegrationLogConfigurationManager
    {
        void SetConfiguration(bool detailedLogging);
    }
}
