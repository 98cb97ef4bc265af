namespace OfficeIntegration.Common.Retries
{
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Runs an asynchronous action up to the given number of attempts, waiting the delay between
    /// them. Only TException is retried; the last one, or any other exception, reaches the caller.
    /// </summary>
    public class RetryPolicy<TException> where TException : Exception
    {
        public RetryPolicy(int attempts, TimeSpan delay)
        {
            this.attempts = attempts;
            this.delay = delay;
        }

        public async Task<T> ExecuteWithRetry<T>(Func<Task<T>> action, Action<TException, string> onRetry, string actionName)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    return await action().ConfigureAwait(false);
                }
                catch (TException e) when (attempt < attempts)
                {
                    onRetry?.Invoke(e, actionName);
                }

                if (delay > TimeSpan.Zero)
                {
                    await Task.Delay(delay).ConfigureAwait(false);
                }
            }
        }

        #region Private fields

        private readonly int attempts;
        private readonly TimeSpan delay;

        #endregion
    }
}
