/*
 * Coordinates integration processes through two named events shared across processes, plus one
 * internal event. A new instance learns whether another process exists from whether the stop event
 * already existed. It can ask that process to stop and wait for its stopped signal. It blocks in
 * WaitStopRequested until it is asked to stop itself.
 */
using System;
using System.Threading;
using NLog;

namespace OfficeIntegrationServer.IntegrationManager
{
    public class ProcessController : IDisposable
    {
        /// <summary>
        /// Both names are fixed, so every process using this class opens the same pair of events.
        /// </summary>
        private const string ProcessStopSignalEventName = @"OutlookIntegrationServer_{E5B12CAD-3A89-4EDE-9B97-7B1BE28B2E7E}_Stop";
        private const string ProcessStoppedSignalEventName = @"OutlookIntegrationServer_{E5B12CAD-3A89-4EDE-9B97-7B1BE28B2E7E}_Stopped";
        
        /// <summary>
        /// Upper bound for SendStopOtherProcessAndWait; going past it throws TimeoutException.
        /// </summary>
        private static readonly TimeSpan OtherProcessExitWaitTimeout = TimeSpan.FromSeconds(5);

        private readonly EventWaitHandle processStopSignalEvent;
        private readonly EventWaitHandle processStoppedSignalEvent;
        /// <summary>
        /// Manual reset, so once ForceStop sets it, every later wait on it returns at once.
        /// </summary>
        private readonly EventWaitHandle internalStopSignal = new ManualResetEvent(false);

        private static ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        public ProcessController()
        {
            bool isCreated;
            // isCreated is false when another process already created this event, and
            // IsOtherProcessRunning is derived from that; it is not checked again later.
            processStopSignalEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ProcessStopSignalEventName, out isCreated);
            // Opened without checking creation; only the stop event decides IsOtherProcessRunning.
            processStoppedSignalEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ProcessStoppedSignalEventName);

            IsOtherProcessRunning = !isCreated;
        }

        public bool IsOtherProcessRunning { get; private set; }

        public void SendStopOtherProcessAndWait()
        {
            logger.Info("Other process stop requested.");

            if (!IsOtherProcessRunning)
            {
                logger.Info("Other process not found. Skipping.");
                return;
            }

            try
            {
                logger.Info(string.Format("Sending stop and waiting other proccess exited for {0}.", OtherProcessExitWaitTimeout));
                // Signals the stop event, releasing one waiter in the other process's
                // WaitStopRequested, then waits for that process to set the stopped event through
                // NotifyStopComplete.
                bool success = WaitHandle.SignalAndWait(processStopSignalEvent, processStoppedSignalEvent,
                    OtherProcessExitWaitTimeout, false);

                if (!success)
                {
                    throw new TimeoutException(string.Format("Timeout to wait other process exited is reached {0}.", OtherProcessExitWaitTimeout));
                }
            }
            catch (AbandonedMutexException)
            {
                
            }

            // Reached after a successful wait or after an AbandonedMutexException; either way,
            // later calls skip the signalling.
            IsOtherProcessRunning = false;

            logger.Info("Other process exited.");
        }

        public StopReason WaitStopRequested()
        {
            // Index 0 is the internal signal; when both are set, WaitAny reports the lowest index,
            // so a forced stop takes precedence.
            int waitResult = WaitHandle.WaitAny(new WaitHandle[] { internalStopSignal, processStopSignalEvent });
            return waitResult == 0 ? StopReason.ThisProcessRequested : StopReason.OtherProcessRequested;
        }

        public void ForceStop()
        {
            internalStopSignal.Set();
        }

        public void NotifyStopComplete()
        {
            // The event is auto-reset, so one Set releases one waiting process.
            processStoppedSignalEvent.Set();
        }

        /// <summary>
        /// Disposes all three events, after which calls that wait on or signal them throw
        /// ObjectDisposedException.
        /// </summary>
        public void Dispose()
        {
            processStopSignalEvent.Dispose();
            processStoppedSignalEvent.Dispose();
            internalStopSignal.Dispose();
        }
    }
}
