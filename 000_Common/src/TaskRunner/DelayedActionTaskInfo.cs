namespace OfficeIntegration.Common.TaskRunner
{
    using System;
    using System.Threading;

    using Hosting.Internal.Utils;

    /// <summary>
    /// An action to run once after a delay, unless cancelled before.
    /// </summary>
    public class DelayedActionTaskInfo
    {
        public DelayedActionTaskInfo(TimeSpan delay, Action<CancellationToken> action)
        {
            Guard.NotNull(action, nameof(action));
            Delay = delay;
            Action = action;
        }

        public TimeSpan Delay { get; }

        public Action<CancellationToken> Action { get; }
    }
}
