using System;
using Microsoft.Win32;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.StateMonitoring.Power.Messages;

namespace OfficeIntegrationServer.StateMonitoring.Power
{
    /// <summary>
    /// Listen and distribute information about resuming and suspending power events.
    /// </summary>
    internal class PowerMonitor : IDisposable
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Start listening for power events.
        /// </summary>
        public void Start()
        {
            // SystemEvents holds a reference to this handler, so Dispose must unsubscribe to
            // release this object.
            SystemEvents.PowerModeChanged += this.OnPowerModeChanged;
        }

        /// <summary>
        /// Stop listening for power events.
        /// </summary>
        public void Dispose()
        {
            SystemEvents.PowerModeChanged -= this.OnPowerModeChanged;
        }

        private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            logger.Info($"Power mode changed message received {e.Mode}.");

            // Only resume and suspend are forwarded; other power modes are logged and ignored.
            switch (e.Mode)
            {
                case PowerModes.Resume:
                    // PublishWide is a static call, so this monitor needs no bus instance of its
                    // own.
                    MessageBus.PublishWide(new PowerResumedMessage());
                    break;

                case PowerModes.Suspend:
                    MessageBus.PublishWide(new PowerSuspendedMessage());
                    break;
            }
        }
    }
}
