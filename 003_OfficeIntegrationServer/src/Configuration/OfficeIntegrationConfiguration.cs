using Communicator;
using OfficeIntegrationServer.CommunicatorProxy;
using OfficeIntegrationServer.StateMonitoring.Communicator;

namespace OfficeIntegrationServer.Configuration
{
    /// <summary>
    /// The configuration sections of the server, each starting from its defaults; values stored
    /// under the user's provider key in a sub key of the section's name replace them.
    /// </summary>
    public class OfficeIntegrationConfiguration
    {
        public CommunicatorClientConfiguration Communicator { get; set; } = new CommunicatorClientConfiguration();

        public CommunicatorStateMonitorConfiguration CommunicatorStateMonitor { get; set; } = new CommunicatorStateMonitorConfiguration();

        public CommunicatorResilientProxyConfiguration ResilientProxy { get; set; } = new CommunicatorResilientProxyConfiguration();

        public CommunicatorSubscriptionLimitProxyConfiguration SubscriptionLimitProxy { get; set; } = new CommunicatorSubscriptionLimitProxyConfiguration();

        public CommunicatorActionPostponeProxyConfiguration ActionPostponeProxy { get; set; } = new CommunicatorActionPostponeProxyConfiguration();
    }
}
