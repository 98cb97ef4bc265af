namespace OfficeIntegration.Common.TaskRunner
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    using NLog;

    /// <summary>
    /// Runs the action on a background task right after Start and then once per interval; a
    /// failing run is logged and the next one still happens. Dispose stops it.
    /// </summary>
    public class RepeatActionTaskRunner : IDisposable
    {
        public RepeatActionTaskRunner(RepeatActionTaskInfo taskInfo)
        {
            this.taskInfo = taskInfo;
        }

        public void Start()
        {
            var token = cancellationSource.Token;
            Task.Factory.StartNew(() =>
            {
                do
                {
                    try
                    {
                        taskInfo.Action(token);
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, "Repeated action failed.");
                    }
                }
                while (!token.WaitHandle.WaitOne(taskInfo.Interval));
            }, token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        public void Dispose()
        {
            cancellationSource.Cancel();
        }

        #region Private fields

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly RepeatActionTaskInfo taskInfo;
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();

        #endregion
    }
}
