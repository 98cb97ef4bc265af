/*
 * Coalesces contact subscription requests so the wrapped client sees one subscription per burst
 * instead of one per call. SubscribeOnContactUpdates keeps at most the first 50 emails and sorts
 * them case-insensitively. It ignores the call if that set equals the last one accepted; otherwise
 * it stores the set with the current time and starts a background task if none is pending.
 * WaitAndSubscribe waits until SubscribePostpone has passed since the latest request, then sends
 * only the newest set and ends. requestedSubscription, subscribeRequestedLastTime,
 * subscribeTaskRunning and disposed are shared between callers and that task; all other members
 * forward straight through.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunicationContract;
using CommunicationContract.Model;
using Hosting.Internal.Utils;
using NLog;

namespace OfficeIntegrationServer.CommunicatorProxy
{
    // CommunicatorSubscriptionLimitProxy decorator implementation that protects
    // communicator from being heavily loaded due to high number of subscriptions.
    // In besides, it delays actual subscription until no subscription requests within
    // given time frame (see CommunicatorSubscriptionLimitProxyConfiguration.SubscribePostpone) 
    // have not been received.
    internal class CommunicatorSubscriptionLimitProxy : ICommunicatorClient
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// At most this many emails from each request are subscribed; the rest are logged and
        /// dropped.
        /// </summary>
        private const int ContactsToSubscribeLimit = 50;

        private readonly ICommunicatorClient targetService;
        private readonly CommunicatorSubscriptionLimitProxyConfiguration configuration;

        /// <summary>
        /// Written by each accepted request and read by the background task to measure quiet time
        /// on the local clock.
        /// </summary>
        private DateTime subscribeRequestedLastTime;
        /// <summary>
        /// 1 while a background task is pending, 0 otherwise; set by the caller through
        /// CompareExchange and cleared by the task just before it subscribes.
        /// </summary>
        private volatile int subscribeTaskRunning = 0;
        private Task subscribeTask;
        /// <summary>
        /// Last accepted sorted set. It is null before the first request and again after a failed
        /// downstream subscription, so the same set can then be sent anew.
        /// </summary>
        private string[] requestedSubscription;
        private bool disposed = false;

        public CommunicatorSubscriptionLimitProxy(ICommunicatorClient targetService,
            CommunicatorSubscriptionLimitProxyConfiguration configuration)
        {
            this.targetService = targetService;
            this.configuration = configuration;
        }

        public Endpoint Endpoint
        {
            get { return targetService.Endpoint; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void CallContact(string contactEmail)
        {
            targetService.CallContact(contactEmail);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> IsCommunicatorConnected()
        {
            return targetService.IsCommunicatorConnected();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void CallPhoneNumber(string phoneNumber)
        {
            targetService.CallPhoneNumber(phoneNumber);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Chat(string contactEmail)
        {
            targetService.Chat(contactEmail);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<CommunicatorContact> Me()
        {
            return targetService.Me();
        }
        
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SubscribeOnCommunicatorConfiguration()
        {
            targetService.SubscribeOnCommunicatorConfiguration();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Connect()
        {
            targetService.Connect();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<CommunicatorContact> GetContact(string uri)
        {
            return targetService.GetContact(uri);
        }

        public void SubscribeOnContactUpdates(string[] emails)
        {
            // Accept only first ContactsToSubscribeLimit contacts.

            Guard.NotNull(emails, nameof(emails));

            // Take comes before OrderBy, so the first 50 in the caller's order are kept: a list of
            // 60 keeps the first 50 and logs the last 10 as skipped.
            string[] emailsSet = emails
                .Take(ContactsToSubscribeLimit)
                .OrderBy(s=>s, StringComparer.OrdinalIgnoreCase) // Ordering to keep semantic equalness of sets.
                .ToArray();

            // SequenceEqual uses default, case-sensitive equality, so lists that differ only in
            // letter case count as new. The comparison is with the last accepted set, so repeating
            // a set after it was sent is also ignored.
            if (requestedSubscription != null && emailsSet.SequenceEqual(requestedSubscription))
                return; // Ignore subscribe request if it equals to existing one.

            if (emails.Length > ContactsToSubscribeLimit)
            {
                string skipped = String.Join(", ", emails.Skip(ContactsToSubscribeLimit));
                logger.Debug($"Subcription size exceeded limit of {ContactsToSubscribeLimit}. Skipping contacts {skipped}.");
            }

            // If a task is already waiting, it will send this newer set instead of the earlier
            // one.
            requestedSubscription = emailsSet;
            // Moving the timestamp forward pushes out the waiting task's send time.
            subscribeRequestedLastTime = DateTime.Now;

            // Start background task waiting until there is no requests for subscription for configuration.SubscribePostpone time frame.
            if (Interlocked.CompareExchange(ref subscribeTaskRunning, 1, 0) == 0)
            {
                // Only the caller that flips the flag from 0 to 1 starts a task; later callers
                // rely on that task to pick up the set and time they stored.
                subscribeTask = Task.Factory.StartNew(WaitAndSubscribe);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void VideoCall(string contactEmail)
        {
            targetService.VideoCall(contactEmail);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddListener(ICommunicatorNotificationsListener listener)
        {
            targetService.AddListener(listener);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveListener(ICommunicatorNotificationsListener listener)
        {
            targetService.RemoveListener(listener);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void AddListener(ICommunicatorServiceNotificationsListener listener)
        {
            targetService.AddListener(listener);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void RemoveListener(ICommunicatorServiceNotificationsListener listener)
        {
            targetService.RemoveListener(listener);
        }

        public void Dispose()
        {
            targetService.Dispose();
            // The waiting loop checks this flag on each pass, so a task in the middle of a delay
            // finishes that wait and then exits without subscribing.
            disposed = true;
        }

        private void WaitAndSubscribe()
        {
            logger.Trace("Subscribe wait barrier task started.");
            while (!disposed)
            {
                TimeSpan sinceCall = DateTime.Now - this.subscribeRequestedLastTime;
                // With a SubscribePostpone of 2 s and the last request 0.5 s ago, this is 1.5 s.
                // After sleeping, the loop recomputes, so a request made meanwhile extends the
                // wait.
                TimeSpan waitBeforeCall = this.configuration.SubscribePostpone - sinceCall;
                // A remainder of 15 ms or less counts as due, and the set is sent.
                if (waitBeforeCall > TimeSpan.FromMilliseconds(15))
                {
                    logger.Trace($"Waiting before subscribe for {waitBeforeCall}.");
                    Task.Delay(waitBeforeCall).Wait();
                }
                else
                {
                    // Local copy, so callers replacing the field during the send do not change
                    // what is sent, and the failure path can tell whether a newer set has arrived.
                    var subscription = requestedSubscription;
                    logger.Trace("Subscribing on " + String.Join(", ", subscription) + ".");

                    // Cleared before the downstream call, so a request arriving during it starts a
                    // new task rather than being left for this one, which is about to return.
                    subscribeTask = null;
                    subscribeTaskRunning = 0;

                    try
                    {
                        targetService.SubscribeOnContactUpdates(subscription);
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and swallowed because nobody observes this
                        // background task. The failed set is forgotten, so a repeat is sent again.
                        logger.Error(ex, "Failed to subscribe.");
                        // Resets the set only if it is still the one that failed; a newer request
                        // stored meanwhile stays and will be compared against.
                        Interlocked.CompareExchange(ref requestedSubscription, null, subscription);
                    }

                    return;
                }
            }
        }
    }

    public class CommunicatorSubscriptionLimitProxyConfiguration
    {
        /// <summary>
        /// Default 2 s; read on each pass of the waiting loop.
        /// </summary>
        public TimeSpan SubscribePostpone { get; set; } = TimeSpan.FromSeconds(2);
    }
}
