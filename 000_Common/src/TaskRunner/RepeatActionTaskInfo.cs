namespace OfficeIntegration.Common.TaskRunner
{
    using System;
    using System.Threading;

    using Hosting.Internal.Utils;

    /// <summary>
    /// An action to run at once and then again after every interval, until cancelled.
    /// </summary>
    public class RepeatActionTaskInfo
    {
        public RepeatActionTaskInfo(TimeSpan interval, Action<CancellationToken> action)
        {
            Guard.NotNull(action, nameof(action));
            Interval = interval;
            Action = action;
        }

        public TimeSpan Interval { get; }

        public Action<CancellationToken> Action { get; }
    }
}
