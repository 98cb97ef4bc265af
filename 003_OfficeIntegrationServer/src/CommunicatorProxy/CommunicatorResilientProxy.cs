/*
 * Adds retries on TimeoutException to the two queries Me and GetContact and passes every other
 * member straight to the wrapped client. Both queries go through one RetryPolicy created in the
 * constructor from the configuration's attempt count and delay. Each call also passes
 * LogActionFailed as the failure callback and a label naming the call. The commands,
 * subscriptions, listener methods, Connect and Dispose are not retried, so a failure there reaches
 * the caller unchanged.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunicationContract;
using CommunicationContract.Model;
using NLog;
using OfficeIntegration.Common.Retries;

namespace OfficeIntegrationServer.CommunicatorProxy
{
    internal class CommunicatorResilientProxy : ICommunicatorClient
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ICommunicatorClient targetService;
        private readonly CommunicatorResilientProxyConfiguration configuration;
        /// <summary>
        /// Built once from InvokeCommandAttempts and InvokeCommandAttemptDelay, both value types,
        /// so changing the configuration after construction does not change this policy.
        /// </summary>
        private readonly RetryPolicy<TimeoutException> retryPolicy;

        public CommunicatorResilientProxy(ICommunicatorClient targetService, CommunicatorResilientProxyConfiguration configuration)
        {
            this.targetService = targetService;
            this.configuration = configuration;
            retryPolicy = new RetryPolicy<TimeoutException>(this.configuration.InvokeCommandAttempts, this.configuration.InvokeCommandAttemptDelay);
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

        public Task<CommunicatorContact> Me()
        {
            // Me is passed as a method group bound to targetService; its label is simply "Me".
            return retryPolicy.ExecuteWithRetry(targetService.Me, LogActionFailed, nameof(Me));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Connect()
        {
            targetService.Connect();
        }

        public Task<CommunicatorContact> GetContact(string uri)
        {
            // The lambda captures uri so each attempt asks for the same contact; the label
            // includes it, so a uri of x is logged as "GetContact(x)".
            return retryPolicy.ExecuteWithRetry(() => targetService.GetContact(uri), LogActionFailed, $"{nameof(GetContact)}({uri})");
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SubscribeOnContactUpdates(string[] emails)
        {
            targetService.SubscribeOnContactUpdates(emails);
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

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SubscribeOnCommunicatorConfiguration()
        {
            targetService.SubscribeOnCommunicatorConfiguration();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Dispose()
        {
            targetService.Dispose();
        }

        /// <summary>
        /// Only TimeoutException reaches here, by the policy's type argument. It is written at
        /// Trace level, so retries show up only when trace logging is on.
        /// </summary>
        private void LogActionFailed(TimeoutException ex, string actionName)
        {
            logger.Trace($"Retrying on failed call to {actionName}: {ex.Message}.");
        }
    }

    public class CommunicatorResilientProxyConfiguration
    {
        /// <summary>
        /// Default 2; passed as the first argument to RetryPolicy.
        /// </summary>
        public int InvokeCommandAttempts { get; set; } = 2;

        /// <summary>
        /// Default zero; passed as the delay argument to RetryPolicy.
        /// </summary>
        public TimeSpan InvokeCommandAttemptDelay { get; set; } = TimeSpan.Zero;
    }
}
