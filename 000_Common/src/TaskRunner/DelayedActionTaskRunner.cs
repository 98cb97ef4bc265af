/*
 * Schedules at most one delayed run at a time. pending holds the cancellation source of the
 * scheduled run; RunIfNotRunning sets it, and Cancel or the run's own continuation clears it,
 * always under syncObject. The action runs on the default scheduler with the run's token, and its
 * failures are logged, not thrown.
 */
namespace OfficeIntegration.Common.TaskRunner
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using NLog;

    /// <summary>
    /// Runs the action once after the delay. Cancel drops a pending run, after which
    /// RunIfNotRunning may start a new one.
    /// </summary>
    public class DelayedActionTaskRunner : IDisposable
    {
        public DelayedActionTaskRunner(DelayedActionTaskInfo taskInfo)
        {
            this.taskInfo = taskInfo;
        }

        /// <summary>
        /// Does nothing while a run is pending.
        /// </summary>
        public void RunIfNotRunning()
        {
            lock (syncObject)
            {
                if (disposed || pending != null)
                {
                    return;
                }

                var source = new CancellationTokenSource();
                pending = source;
                Task.Delay(taskInfo.Delay, source.Token).ContinueWith(delay =>
                {
                    lock (syncObject)
                    {
                        // Clears pending only if it still belongs to this run; after a Cancel and
                        // a new RunIfNotRunning it holds the newer source, which must stay.
                        if (ReferenceEquals(pending, source))
                        {
                            pending = null;
                        }
                    }

                    // The continuation runs whether or not the delay was cancelled, so a cancelled
                    // run is skipped here. pending is already cleared at this point, so a
                    // RunIfNotRunning call during the action schedules another run.
                    if (!delay.IsCanceled)
                    {
                        try
                        {
                            taskInfo.Action(source.Token);
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, "Delayed action failed.");
                        }
                    }
                }, TaskScheduler.Default);
            }
        }

        public void Cancel()
        {
            lock (syncObject)
            {
                pending?.Cancel();
                pending = null;
            }
        }

        public void Dispose()
        {
            lock (syncObject)
            {
                // Set before cancelling, so no RunIfNotRunning call can schedule a new run between
                // the two steps.
                disposed = true;
            }

            Cancel();
        }

        #region Private fields

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly DelayedActionTaskInfo taskInfo;
        private readonly object syncObject = new object();
        private CancellationTokenSource pending;
        private bool disposed;

        #endregion
    }
}
