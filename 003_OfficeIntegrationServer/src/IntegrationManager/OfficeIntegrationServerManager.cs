/*
 * Runs the integration process from start to finish. It checks the installation, takes over from
 * any earlier instance, registers as the default IM provider, starts the monitors, connects the
 * communicator and serves COM. Run then blocks on ProcessController until another instance signals
 * stop or this process forces a stop after a communicator-down message, and tears everything down
 * in a fixed order. The Windsor container built in the constructor supplies the message bus,
 * monitors and communicator client, and this class listens on that bus for communicator and power
 * events. The install and uninstall methods delegate to InstallationManager, and the uninstall
 * paths stop a running instance first.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Castle.MicroKernel.Lifestyle;
using Castle.Windsor;
using CommunicationContract;
using Communicator;
using Configure;
using NLog;
using OfficeIntegration.Common;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.Configuration;
using OfficeIntegrationServer.IntegrationManager.Exceptions;
using OfficeIntegrationServer.IntegrationManager.Installation;
using OfficeIntegrationServer.IntegrationManager.Messages;
using OfficeIntegrationServer.StateMonitoring.Communicator;
using OfficeIntegrationServer.StateMonitoring.Communicator.Messages;
using OfficeIntegrationServer.StateMonitoring.Power;
using OfficeIntegrationServer.StateMonitoring.Power.Messages;
using OfficeIntegrationServer.Uc;
using OfficeIntegrationServer.Uc.Factory;

namespace OfficeIntegrationServer.IntegrationManager
{
    internal class OfficeIntegrationServerManager :
        IMessageBusListener<CommunicatorDownMessage>, 
        IMessageBusListener<CommunicatorUpMessage>,
        IMessageBusListener<PowerResumedMessage>,
        IMessageBusListener<PowerSuspendedMessage>
    {
        /// <summary>
        /// Written into the provider's up-and-running flag: 2 once the communicator reports up, and
        /// 0 at start, on power suspend and on stop.
        /// </summary>
        private const int ImProviderUpFlagValue = 2;
        private const int ImProviderDownFlagValue = 0;

        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ImProviderInfo imProviderInfo;
        private readonly MessageBus messageBus;
        private readonly COMServer comServer;
        private readonly InstallationManager installationManager;

        /// <summary>
        /// Lazy, so the named events are created on first use. Whether another instance exists is
        /// fixed at that moment, which in Run is StopOtherProcess.
        /// </summary>
        private readonly Lazy<ProcessController> processController = new Lazy<ProcessController>();

        /// <summary>
        /// Provides every service resolved below; StopInternal disposes it.
        /// </summary>
        private readonly IWindsorContainer dependencyContainer = new WindsorContainer();

        /// <summary>
        /// Set by StartMonitoring; the power-resumed handler relies on it.
        /// </summary>
        private CommunicatorStateMonitor communicatorStateMonitor;

        /// <summary>
        /// Holds 0 or 1 and is changed only through Interlocked in Run; nothing here sets it back
        /// to 0, so an instance runs once.
        /// </summary>
        private int integrationServerRunning = 0;

        public OfficeIntegrationServerManager()
        {
            // The Add extension calls register the services this class resolves next, and
            // BeginScope opens a Castle scope before those resolutions.
            dependencyContainer
                .AddMessageBus()
                .AddTaskRunnerFactory()
                .AddCommunicator()
                .AddOfficeIntegration()
                .BeginScope();

            messageBus = dependencyContainer.Resolve<MessageBus>();
            imProviderInfo = dependencyContainer.Resolve<ImProviderInfo>();
            installationManager = dependencyContainer.Resolve<InstallationManager>();

            // The factory receives the container, so objects created for COM clients are resolved
            // from the same services.
            comServer = new COMServer(new OfficeIntegrationFactory(dependencyContainer));
            
            // These four registrations route bus messages to the explicit Consume implementations
            // below.
            messageBus.AddListener<CommunicatorDownMessage>(this);
            messageBus.AddListener<CommunicatorUpMessage>(this);
            messageBus.AddListener<PowerResumedMessage>(this);
            messageBus.AddListener<PowerSuspendedMessage>(this);
        }

        /// <summary>
        /// Only an up message raises the flag to ImProviderUpFlagValue; ResetIntegrationStateFlag
        /// leaves it down until then.
        /// </summary>
        void IMessageBusListener<CommunicatorUpMessage>.Consume(CommunicatorUpMessage message)
        {
            SetIntegrationUp();
        }

        /// <summary>
        /// Releases Run's WaitStopRequested through the internal signal, which makes Run stop and
        /// then throw CommunicatorDownDetectedException.
        /// </summary>
        void IMessageBusListener<CommunicatorDownMessage>.Consume(CommunicatorDownMessage message)
        {
            logger.Warn("Communicator down detected. Stopping.");
            processController.Value.ForceStop();
        }

        /// <summary>
        /// Keeps the process running and lets the communicator monitor start again from a reset
        /// state.
        /// </summary>
        void IMessageBusListener<PowerResumedMessage>.Consume(PowerResumedMessage message)
        {
            logger.Warn("Power resumed message received. Waiting communicator connection established.");
            communicatorStateMonitor.ResetState();
        }

        /// <summary>
        /// Tells services to stop and marks the provider down, but does not release Run's wait, so
        /// the process stays alive for the resume handler.
        /// </summary>
        void IMessageBusListener<PowerSuspendedMessage>.Consume(PowerSuspendedMessage message)
        {
            logger.Warn("Power suspended message received. Stopping.");
            MessageBus.PublishWide(new StopRequestedMessage());
            SetIntegrationDown();
        }

        /// <summary>
        /// Stops any other instance, waiting up to its timeout, before handing the provider role
        /// back through InstallationManager.
        /// </summary>
        public void Suspend()
        {
            logger.Debug("Suspension of Office Integration Server registration.");
            processController.Value.SendStopOtherProcessAndWait();
            installationManager.RestorePreviousImProvider();
            logger.Debug("Suspension of Office Integration Server registration is done.");
        }

        /// <summary>
        /// A running instance is stopped before its registrations are removed.
        /// </summary>
        public void Uninstall()
        {
            logger.Debug("Canceling Office Integration Server registration.");
            processController.Value.SendStopOtherProcessAndWait();
            installationManager.Uninstall();
            logger.Debug("Uninstall. Canceling of registration is done.");
        }

        /// <summary>
        /// Unlike the uninstall paths, installing does not stop a running instance.
        /// </summary>
        public void Install()
        {
            logger.Debug("Registering Office Integration Server.");

            installationManager.Install();

            logger.Debug("Registration is done.");
        }

        public void InstallCurrentUserOnly()
        {
            logger.Debug("Registering Office Integration Server for current user.");

            installationManager.InstallCurrentUserOnly();

            logger.Debug("Registration is done.");
        }

        public void InstallAllUsersPartOnly()
        {
            logger.Debug("Registering Office Integration Server for all users.");

            installationManager.InstallAllUsersPartOnly();

            logger.Debug("Registration is done.");
        }

        public IntegrationInstallationState GetIntegrationInstallationState()
        {
            return installationManager.GetIntegrationInstallationState();
        }

        public void UninstallForCurrentUser()
        {
            logger.Debug("Canceling Office Integration Server registration for current user.");
            processController.Value.SendStopOtherProcessAndWait();
            installationManager.UninstallCurrentUserOnly();
            logger.Debug("Canceling Office Integration Server registration for current user done.");
        }

        public void Run()
        {
            // Only the first call passes the CompareExchange. The steps run on the calling thread,
            // which then blocks until a stop signal arrives; exceptions from the checks propagate
            // to the caller.
            if (Interlocked.CompareExchange(ref integrationServerRunning, 1, 0) == 0)
            {
                logger.Info("Starting Office Integration Server.");

                VerifyInstallation();

                // Waits for an earlier instance to finish its StopInternal before this process
                // writes its own process id and flags.
                StopOtherProcess();

                EnsureTypeLibraryRegistered();

                // Makes this provider the default, records this process id and sets the flag down,
                // all before the communicator connects.
                ResetIntegrationStateFlag();
                
                StartMonitoring();

                ConnectCommunicator();

                RegisterComServer();

                logger.Info("Office Integration server started. Waiting for stop signal.");

                // Blocks until another instance signals the shared stop event or the
                // communicator-down handler calls ForceStop.
                StopReason stopReason = processController.Value.WaitStopRequested();

                StopInternal();

                // Runs after cleanup, so a communicator-down stop becomes an exception only after
                // the process has released everything.
                ProcessStopReason(stopReason);
            }
            else
            {
                logger.Info("Office Integration Server already running.");
            }
        }

        private void VerifyInstallation()
        {
            // An empty OfficeUtils.OutlookInstallations is reported before the registration check
            // runs.
            if (!OfficeIntegration.Common.Utils.Office.OfficeUtils.OutlookInstallations.Any())
            {
                throw new OfficeNotFoundException(
                    "Unable to start Office Integration Server: Office does not seem to be installed.");
            }

            if (!installationManager.GetIntegrationInstallationState().InstallationOk)
            {
                throw new OfficeIntegrationNotInstalledException();
            }
        }

        private void StopOtherProcess()
        {
            logger.Info("Veryfing whether other process is running.");
            // True only when the shared stop event already existed when ProcessController was
            // created.
            if (processController.Value.IsOtherProcessRunning)
            {
                processController.Value.SendStopOtherProcessAndWait();
            }
        }

        private void EnsureTypeLibraryRegistered()
        {
            logger.Info("Veryfing whether type library is installed.");
            // Registers for the user only when no type library is registered at all.
            if (!TypeLibraryRegisterService.IsAnyTypeLibraryRegistered())
            {
                TypeLibraryRegisterService.RegisterLibraryForUser();
            }
        }

        private void RegisterComServer()
        {
            logger.Info("Registering process as COM server.");
            comServer.Start();
        }

        private void StartMonitoring()
        {
            logger.Info("Starting power monitor.");
            // Both monitors come from the container that StopInternal disposes.
            PowerMonitor powerMonitor = dependencyContainer.Resolve<PowerMonitor>();
            powerMonitor.Start();

            logger.Info("Starting communicator monitor.");
            communicatorStateMonitor = dependencyContainer.Resolve<CommunicatorStateMonitor>();
            communicatorStateMonitor.Start();
        }

        private void ProcessStopReason(StopReason stopReason)
        {
            // Only ThisProcessRequested, which comes from ForceStop, becomes an exception; a stop
            // requested by another instance returns normally.
            switch (stopReason)
            {
                case StopReason.ThisProcessRequested:
                    throw new CommunicatorDownDetectedException();
            }
        }

        private void StopInternal()
        {
            // Reads the flag set in Run, which is 1 whenever Run reaches this call.
            if (integrationServerRunning == 1)
            {
                logger.Info("Notifying services stop requested.");
                // Services are told to stop before the container is disposed.
                MessageBus.PublishWide(new StopRequestedMessage());

                logger.Info("Stopping services.");
                dependencyContainer.Dispose();

                SetIntegrationDown();

                logger.Info("Cancelling process as COM server registration.");
                comServer.Stop();

                logger.Info("Notifying stop complete.");
                // Sets the shared stopped event, which releases another instance waiting in
                // SendStopOtherProcessAndWait; this comes after the flag reset and COM
                // unregistration, so that instance is released only once those are done.
                processController.Value.NotifyStopComplete();

                logger.Info("Releasing mutex.");
                // Disposes the named events, after which the controller is not usable.
                processController.Value.Dispose();

                logger.Info("Office Integration server stopped.");

            }
            else
            {
                logger.Info("Office Integration Server is not running.");
            }
        }

        private void ConnectCommunicator()
        {
            logger.Info("Connecting communicator.");

            ICommunicatorClient client = dependencyContainer.Resolve<ICommunicatorClient>();
            IConfigurationManager configurationManager = dependencyContainer.Resolve<IConfigurationManager>();

            // The endpoint is read from the client only after Connect, then saved through
            // IConfigurationManager.
            client.Connect();

            configurationManager.SaveIntegrationEndpoint(client.Endpoint);
        }

        private void SetIntegrationUp()
        {
            logger.Info("Setting Office Integration is up.");
            ImProviderRegistrar.SetImProviderUpAndRunningFlag(imProviderInfo, ImProviderUpFlagValue);
        }

        private void SetIntegrationDown()
        {
            logger.Info("Setting Office Integration is down.");
            ImProviderRegistrar.SetImProviderUpAndRunningFlag(imProviderInfo, ImProviderDownFlagValue);
        }

        private void ResetIntegrationStateFlag()
        {
            logger.Info("Resetting Office Integration state.");
            // Makes this provider the default and records this process id before the flag is set
            // to down.
            ImProviderRegistrar.SetDefaultImProvider(imProviderInfo);
            ImProviderRegistrar.SetImProviderProcessId(imProviderInfo, Process.GetCurrentProcess().Id);
            ImProviderRegistrar.SetImProviderUpAndRunningFlag(imProviderInfo, ImProviderDownFlagValue);
        }
    }
}
