/*
 * Hands out one shared Subscription per factory, creating it on the first Create call.
 */
using CommunicationContract;
using JetBrains.Annotations;
using Microsoft.Office.Uc;
using NLog;

namespace OfficeIntegrationServer.Subscriptions
{
    internal class SubscriptionFactory : ISubscriptionFactory
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ICommunicatorClient communicatorClient;

        /// <summary>
        /// Null until the first Create, and never reset here.
        /// </summary>
        private Subscription subscription;

        private readonly object syncObject = new object();

        public SubscriptionFactory([NotNull]ICommunicatorClient communicatorClient)
        {
            this.communicatorClient = communicatorClient;
        }

        public Subscription Create(ContactManager contactManager)
        {
            logger.Debug("New subscription requested");

            lock (syncObject)
            {
                // The lock makes concurrent first calls create only one instance. The contact
                // manager from that first call is kept, and later arguments are ignored.
                if (subscription == null)
                {
                    subscription = new Subscription(contactManager, communicatorClient);
                }

                return subscription;
            }
        }
    }
}
