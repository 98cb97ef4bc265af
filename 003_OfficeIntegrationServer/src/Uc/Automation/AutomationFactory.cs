/*
 * Creates a new Automation object on each call; every instance shares the single communicator
 * client given to the factory.
 */
using CommunicationContract;
using JetBrains.Annotations;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Automation
{
    internal class AutomationFactory : IAutomationFactory
    {
        private readonly ICommunicatorClient communicatorClient;

        public AutomationFactory([NotNull]ICommunicatorClient communicatorClient)
        {
            this.communicatorClient = communicatorClient;
        }

        public Microsoft.Office.Uc.Automation Create()
        {
            return new Automation(communicatorClient);
        }
    }
}
