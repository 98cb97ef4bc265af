/*
 * Builds a chain of three decorators around the given client on the first Create call and returns
 * that same chain on every later call. Consumer calls enter the action-postpone proxy, pass to the
 * subscription-limit proxy, then the resilient proxy, and finally reach the original client.
 * Disposing the factory disposes the outermost proxy, and each layer forwards Dispose inward.
 */
using CommunicationContract;
using NLog;

namespace OfficeIntegrationServer.CommunicatorProxy
{
    internal class CommunicatorFactory : ICommunicatorFactory
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ICommunicatorClient originalClient;
        private readonly CommunicatorResilientProxyConfiguration resilientProxyConfiguration;
        private readonly CommunicatorSubscriptionLimitProxyConfiguration subscriptionLimitProxyConfiguration;
        private readonly CommunicatorActionPostponeProxyConfiguration actionPostponeProxyConfiguration;
        /// <summary>
        /// Null until the first Create; afterwards it holds the outermost proxy that every call
        /// returns.
        /// </summary>
        private ICommunicatorClient proxy;

        public CommunicatorFactory(ICommunicatorClient originalClient,
            CommunicatorResilientProxyConfiguration resilientProxyConfiguration,
            CommunicatorSubscriptionLimitProxyConfiguration subscriptionLimitProxyConfiguration,
            CommunicatorActionPostponeProxyConfiguration actionPostponeProxyConfiguration)
        {
            this.originalClient = originalClient;
            this.resilientProxyConfiguration = resilientProxyConfiguration;
            this.subscriptionLimitProxyConfiguration = subscriptionLimitProxyConfiguration;
            this.actionPostponeProxyConfiguration = actionPostponeProxyConfiguration;
        }

        public ICommunicatorClient Create()
        {
            // Logged on every request, including those answered from the cached chain.
            logger.Info("Communicator instance requested.");
            if (proxy == null)
            {
                var resilientProxy = new CommunicatorResilientProxy(originalClient, resilientProxyConfiguration);
                var subscribeLimitProxy =
                    new CommunicatorSubscriptionLimitProxy(resilientProxy, subscriptionLimitProxyConfiguration);
                var actionPostponeProxy = new CommunicatorActionPostponeProxy(subscribeLimitProxy,
                    actionPostponeProxyConfiguration);

                proxy = actionPostponeProxy;
                logger.Info("Communicator instance created.");
            }

            return proxy;
        }

        public void Dispose()
        {
            // If Create was never called, proxy is null and the original client is not disposed by
            // this factory.
            proxy?.Dispose();
        }
    }
}
