/*
 * Tracks whether the communicator is reachable and publishes up and down messages on the message
 * bus. Start sets Connecting, arms a one-shot timer that reports a failed connection, and
 * registers for client notifications. A connection-up cancels that timer, subscribes to the
 * communicator configuration and starts a repeating ping. The ping counts failed health checks and
 * moves the state to PingFailed once the configured count is reached, while the first successful
 * ping from any other state publishes an up message. Every notification handler does nothing after
 * Dispose.
 */
using System;
using System.Threading;
using CommunicationContract;
using CommunicationContract.Model;
using Hosting.Internal.Utils;
using JetBrains.Annotations;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegration.Common.TaskRunner;
using OfficeIntegrationServer.LogManager;
using OfficeIntegrationServer.StateMonitoring.Communicator.Messages;

namespace OfficeIntegrationServer.StateMonitoring.Communicator
{
    public class CommunicatorStateMonitor : ICommunicatorServiceNotificationsListener, IDisposable
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ICommunicatorClient communicatorClient;
        private readonly MessageBus messageBus;
        private readonly CommunicatorStateMonitorConfiguration configuration;
        private readonly IIntegrationLogConfigurationManager logManager;
        private readonly TaskRunnerFactory taskRunnerFactory;

        /// <summary>
        /// The ping reads this to publish an up message only on entry to Ok, and a ping-failure
        /// down message only on entry to PingFailed.
        /// </summary>
        private CommunicatorState communicatorState;

        // runner checking communicator state (detect dropped)
        private RepeatActionTaskRunner pingTaskRunner;

        // runner checking if connections established
        private DelayedActionTaskRunner notifyCommunicationEstablishFailedTaskRunner;

        // fail health check count
        private int communicatorHealthChecksFailed = 0;

        // object disposed flag
        private bool disposed = false;

        public CommunicatorStateMonitor(
            [NotNull] ICommunicatorClient communicatorClient,
            [NotNull] MessageBus messageBus,
            [NotNull] CommunicatorStateMonitorConfiguration configuration,
            [NotNull] IIntegrationLogConfigurationManager logManager,
            [NotNull] TaskRunnerFactory taskRunnerFactory)
        {
            // A zero or negative threshold is rejected here, because the ping compares its failure
            // count against it.
            Guard.Positive(configuration.CommunicatorHealthCheckFailsRequiredToAcceptNonReachable, nameof(configuration), $"Malformed configuration {nameof(configuration.CommunicatorHealthCheckFailsRequiredToAcceptNonReachable)} must be positive value.");

            this.communicatorClient = communicatorClient;
            this.messageBus = messageBus;
            this.configuration = configuration;
            this.logManager = logManager;
            this.taskRunnerFactory = taskRunnerFactory;
        }

        #region ICommunicatorServiceNotificationsListener

        void ICommunicatorServiceNotificationsListener.OnCommunicatorConnectionDown()
        {
            if (disposed)
            {
                return;
            }

            // Stopped keeps the ping from publishing a second down message for the same outage.
            communicatorState = CommunicatorState.Stopped;
            // Published on every connection-down, whatever the earlier state was.
            messageBus.Publish(new CommunicatorDownMessage());
        }

        void ICommunicatorServiceNotificationsListener.OnCommunicatorConnectionUp()
        {
            if (disposed)
            {
                return;
            }

            logger.Warn("Communicator connection esablished.");

            // Cancel timer if running
            notifyCommunicationEstablishFailedTaskRunner.Cancel();

            // Connected is not Ok, so the next successful ping publishes the up message; this
            // handler publishes none itself.
            communicatorState = CommunicatorState.Connected;

            // Not a true award-winning implementation, make it processed only for real need.
            // At this moment we are sure connection to server is fully working vs at establishing state when connection is not fully completed.
            communicatorClient.SubscribeOnCommunicatorConfiguration();

            // Only the first connection-up creates and starts the ping runner; later ones find it
            // pinging, so one ping loop runs and Dispose stops it.
            if (pingTaskRunner == null)
            {
                pingTaskRunner = taskRunnerFactory.Create(new RepeatActionTaskInfo(configuration.CommunicatorPingInterval, CheckCommunicatorStateAction));
                pingTaskRunner.Start();
            }
        }

        void ICommunicatorServiceNotificationsListener.OnConfigurationChanged(CommunicatorLoggingConfiguration configuration)
        {
            if (disposed)
            {
                return;
            }

            logger.Debug("Communicator configuration is changed.");

            try
            {
                // Detailed logging maps to Trace level, otherwise Info; a failure is logged and
                // swallowed so the notification path keeps running.
                logManager.SetConfiguration(configuration.DetailedLogging);
            }
            catch (Exception e)
            {
                logger.Error(e, "Error during changing logger configuration.");
            }
        }

        #endregion

        public void ResetState()
        {
            CheckForDisposed();

            // Unknown is neither Ok nor PingFailed, so the next ping outcome that reaches either
            // state publishes its message again.
            communicatorState = CommunicatorState.Unknown;
        }

        /// <summary>
        /// Starts the failure timer before it registers, so a connection-up that arrives at once
        /// finds the timer and cancels it.
        /// </summary>
        public void Start()
        {
            CheckForDisposed();

            communicatorState = CommunicatorState.Connecting;

            notifyCommunicationEstablishFailedTaskRunner = taskRunnerFactory.Create(new DelayedActionTaskInfo(configuration.ConnectionEstablishTimeout, NotifyCommunicationEstablishFailed));
            // Starts the delayed callback, which reports failure after ConnectionEstablishTimeout
            // (10 seconds by default) unless a connection-up cancels it first.
            notifyCommunicationEstablishFailedTaskRunner.RunIfNotRunning();
            communicatorClient.AddListener(this);
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // The flag is set before teardown, so notifications that arrive meanwhile return
                // at once.
                disposed = true;

                communicatorClient.RemoveListener(this);
                notifyCommunicationEstablishFailedTaskRunner?.Dispose();
                pingTaskRunner?.Dispose();
            }
        }

        private void NotifyCommunicationEstablishFailed(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                // This task was interrupted - nothing to do here.
                return;
            }

            logger.Warn($"Failed to esablish communicator connection for {configuration.ConnectionEstablishTimeout}.");

            // The state stays ConnectionFailed until a connection-up sets Connected.
            communicatorState = CommunicatorState.ConnectionFailed;
            messageBus.Publish(new CommunicatorDownMessage());
        }

        private void CheckCommunicatorStateAction(CancellationToken cancellationToken)
        {
            // health check (wait on other task to maintain request-response)
            try
            {
                var task = communicatorClient.IsCommunicatorConnected();
                // Waiting with the runner's token lets cancellation end the wait; the resulting
                // exception lands in the catch and counts as a failed check.
                task.Wait(cancellationToken);

                if (task.Result)
                {
                    // pass - just communicator state reporting
                    communicatorHealthChecksFailed = 0;

                    // report Communicator UP only on state change
                    if (communicatorState != CommunicatorState.Ok)
                    {
                        communicatorState = CommunicatorState.Ok;
                        messageBus.Publish(new CommunicatorUpMessage());
                    }
                }
                else
                {
                    // fail
                    communicatorHealthChecksFailed++;
                }
            }
            catch (Exception e)
            {
                logger.Warn(e, "Error while pinging communicator.");
                // A thrown error counts the same as a false reply.
                communicatorHealthChecksFailed++;
            }

            // and check is communicator still/not healthy
            if (communicatorHealthChecksFailed >= configuration.CommunicatorHealthCheckFailsRequiredToAcceptNonReachable
                && communicatorState != CommunicatorState.PingFailed
                && communicatorState != CommunicatorState.Stopped)
            {
                // With the default threshold of 2, the second consecutive failed check lands here.
                // Later failures publish nothing more until a success resets the count and sets
                // the state to Ok. Stopped is excluded because connection-down has already
                // published its own down message.
                communicatorState = CommunicatorState.PingFailed;
                messageBus.Publish(new CommunicatorDownMessage());
            }
        }

        private void CheckForDisposed()
        {
            if (disposed)
            {
                // Public entry points throw after Dispose, while the notification handlers return
                // silently instead.
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
