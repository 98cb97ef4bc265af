/*
 * Builds the Office client from injected contact and conversation managers and a self factory. It
 * signs the client in before handing it out.
 */
using Microsoft.Office.Uc;
using NLog;

namespace OfficeIntegrationServer.Uc.Client
{
    internal class ClientFactory : IClientFactory
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly Microsoft.Office.Uc.ContactManager contactManager;
        private readonly Microsoft.Office.Uc.ConversationManager conversationManager;
        private readonly ISelfFactory selfFactory;

        /// <summary>
        ///     Contructor changed for di support.
        /// </summary>
        /// <param name="contactManager"></param>
        /// <param name="conversationManager"></param>
        /// <param name="selfFactory"></param>
        public ClientFactory(Microsoft.Office.Uc.ContactManager contactManager,
            Microsoft.Office.Uc.ConversationManager conversationManager, ISelfFactory selfFactory)
        {
            this.contactManager = contactManager;
            this.conversationManager = conversationManager;
            this.selfFactory = selfFactory;
        }

        public Microsoft.Office.Uc.Client CreateClient()
        {
            logger.Info("Creating new client.");

            var client = new OfficeClient(contactManager, conversationManager, selfFactory);
            // The returned operation is not inspected. If sign-in fails, SignIn catches the error,
            // and the client is still returned with State left at ucClientStateUninitialized and
            // Self and Uri unset.
            client.SignIn();

            logger.Info("Successfully created client.");
            return client;
        }
    }
}
