/*
 * Keeps a single Office-up flag for the rest of the server. Start registers the monitor on the
 * message bus, any OfficeNotificationFailedMessage clears the flag, and Dispose unregisters it.
 */
using System;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.StateMonitoring.Office.Messages;

namespace OfficeIntegrationServer.StateMonitoring.Office
{
    internal class OfficeStateMonitor : IMessageBusListener<OfficeNotificationFailedMessage>, IOfficeState, IDisposable
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly MessageBus messageBus;

        /// <summary>
        /// Starts true and is only ever set to false in this class, so one failure marks Office
        /// down for the monitor's lifetime.
        /// </summary>
        public bool OfficeUp { get; private set; } = true;

        public OfficeStateMonitor(MessageBus messageBus)
        {
            this.messageBus = messageBus;
        }

        public void Start()
        {
            this.messageBus.AddListener(this);

            logger.Info("Office state monitoring started.");
        }

        void IMessageBusListener<OfficeNotificationFailedMessage>.Consume(OfficeNotificationFailedMessage message)
        {
            logger.Warn("Office notification failed event received.");
            this.OfficeUp = false;
            logger.Warn("Office down signaled.");
        }

        public void Dispose()
        {
            this.messageBus.RemoveListener(this);
        }
    }
}
