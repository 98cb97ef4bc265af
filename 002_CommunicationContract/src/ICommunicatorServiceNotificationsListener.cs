/*
 * Callbacks for the communicator connection going up or down, and for a changed logging
 * configuration.
 */
using CommunicationContract.Model;

namespace CommunicationContract
{
    public interface ICommunicatorServiceNotificationsListener
    {
        void OnCommunicatorConnectionUp();

        void OnCommunicatorConnectionDown();

        void OnConfigurationChanged(CommunicatorLoggingConfiguration configuration);
    }
}
