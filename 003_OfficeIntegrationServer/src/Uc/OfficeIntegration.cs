/*
 * Serves as the COM entry object Office talks to once the class factory creates it. Office asks it
 * for authentication info and supported features, then for the Client or Automation interface,
 * which GetInterface builds through the injected factories on each call. It also listens on the
 * message bus for StopRequestedMessage and relays it to Office as OnShuttingDown; if raising that
 * event fails, it publishes OfficeNotificationFailedMessage instead. The dependency scope it
 * receives is disposed only from the finalizer.
 */
using System;
using System.Runtime.InteropServices;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.IntegrationManager.Messages;
using OfficeIntegrationServer.StateMonitoring.Office.Messages;
using OfficeIntegrationServer.Uc.Automation;
using OfficeIntegrationServer.Uc.Client;

//Fully-quallify UCOfficeIntegration name as there is a namespace conflict
namespace OfficeIntegrationServer.Uc
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(Microsoft.Office.Uc._IUCOfficeIntegrationEvents))]
    [ProgId("DesktopCommunicator.CommunicatorOfficeIntegration")]
    [Guid("3B9EC29F-6C5C-4076-9747-06C742B30185")]
    public class OfficeIntegration : Microsoft.Office.Uc.UCOfficeIntegration, 
        Microsoft.Office.Uc.IUCOfficeIntegration, Microsoft.Office.Uc._IUCOfficeIntegrationEvents_Event,
        IMessageBusListener<StopRequestedMessage>
    {
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();
        
        private readonly IClientFactory clientFactory;
        private readonly IAutomationFactory automationFactory;
        private readonly MessageBus messageBus;
        private readonly IDisposable scope;

        public OfficeIntegration(IClientFactory clientFactory, IAutomationFactory automationFactory, MessageBus messageBus, IDisposable scope)
        {
            this.clientFactory = clientFactory;
            this.automationFactory = automationFactory;
            this.messageBus = messageBus;
            this.scope = scope;
            
            // Registers for StopRequestedMessage, which is handled by the explicit Consume
            // implementation below.
            messageBus.AddWeakListener(this);

            logger.Info("Office integration constructed.");
        }

        ~OfficeIntegration()
        {
            // Exceptions are swallowed because one escaping a finalizer would end the process.
            try
            {
                logger.Trace("Disposing OfficeIntegration.");
                scope.Dispose();
            }
            catch
            {
            }
        }

        public string GetAuthenticationInfo(string version)
        {
            logger.Info($"Authentication information requested for version {version}.");
            
            var authVersion = "15.0.0.0";

            if (authVersion == version)
            {
                return "<authenticationinfo>";
            }

            return null;
        }

        public Microsoft.Office.Uc.OIFeature GetSupportedFeatures(string version)
        {
            logger.Info($"Features information requested for version {version}.");
            // The same two features are reported whatever version is asked for.
            return Microsoft.Office.Uc.OIFeature.oiFeature_Client | Microsoft.Office.Uc.OIFeature.oiFeature_Automation;
        }

        public object GetInterface(string version, Microsoft.Office.Uc.OIInterface oInterface)
        {
            logger.Info($"Interface {oInterface} requested for version {version}.");
            switch (oInterface)
            {
                case Microsoft.Office.Uc.OIInterface.Client:
                    // This method keeps no cache, so each request goes to the factory again.
                    return clientFactory.CreateClient();

                case Microsoft.Office.Uc.OIInterface.Automation:
                    return automationFactory.Create();

                default:
                    // Any other interface throws.
                    throw new LoggedNotImplementedException();
            }
        }

        public event Microsoft.Office.Uc._IUCOfficeIntegrationEvents_OnShuttingDownEventHandler OnShuttingDown;

        void IMessageBusListener<StopRequestedMessage>.Consume(StopRequestedMessage message)
        {
            logger.Info("Stop signal recevied. Sending ShutDown to office.");
            try
            {
                OnShuttingDown?.Invoke();
            }
            catch (Exception e)
            {
                // If unable to fire the shutdown event, which only happens when the message pump of
                // the GUI device has been stopped, then it is too late to call FireStopFinishedMessage,
                // thus call OfficeNotificationFailedMessage so the process can exit.
                logger.Warn(e, "Failed to send shutdown event.");
                messageBus.Publish(new OfficeNotificationFailedMessage());
            }
        }
    }
}
