/*
 * Sits in front of another ICommunicatorClient and turns the four user-started commands,
 * CallContact, CallPhoneNumber, Chat and VideoCall, into fire-and-forget work. That work reaches
 * the wrapped client only after configuration.ActionPostpone has passed. Each of those methods
 * captures its argument in a closure and hands it to ScheduleAction, which returns at once, so
 * callers never see the downstream call's result or exceptions. Queries, subscriptions, listener
 * management, Connect and Dispose call straight through on the caller's thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunicationContract;
using CommunicationContract.Model;

namespace OfficeIntegrationServer.CommunicatorProxy
{
    /// <summary>
    /// Decorator that delays call, phone, chat and video commands by ActionPostpone before passing
    /// them on; every other member forwards at once.
    /// </summary>
    internal class CommunicatorActionPostponeProxy : ICommunicatorClient
    {
        /// <summary>
        /// Next client in the chain; every member ends in a call to it, either at once or after the
        /// delay.
        /// </summary>
        private readonly ICommunicatorClient targetService;
        private readonly CommunicatorActionPostponeProxyConfiguration configuration;

        public CommunicatorActionPostponeProxy(ICommunicatorClient targetService,
            CommunicatorActionPostponeProxyConfiguration configuration)
        {
            this.targetService = targetService;
            this.configuration = configuration;
        }

        public Endpoint Endpoint
        {
            get { return targetService.Endpoint; }
        }

        public void CallContact(string contactEmail)
        {
            // The lambda captures contactEmail, so the value given now is the one sent after the
            // delay.
            ScheduleAction(() => targetService.CallContact(contactEmail));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Task<bool> IsCommunicatorConnected()
        {
            return targetService.IsCommunicatorConnected();
        }

        public void CallPhoneNumber(string phoneNumber)
        {
            ScheduleAction(() => targetService.CallPhoneNumber(phoneNumber));
        }

        public void Chat(string contactEmail)
        {
            ScheduleAction(() => targetService.Chat(contactEmail));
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

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SubscribeOnContactUpdates(string[] emails)
        {
            targetService.SubscribeOnContactUpdates(emails);
        }

        public void VideoCall(string contactEmail)
        {
            ScheduleAction(() => targetService.VideoCall(contactEmail));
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

        /// <summary>
        /// Dispose forwards at once; commands still waiting in ScheduleAction are not tracked here
        /// and will run against the target after this call.
        /// </summary>
        public void Dispose()
        {
            targetService.Dispose();
        }

        private void ScheduleAction(Action action)
        {
            // Each call starts its own timer, and nothing merges or cancels them: with the default
            // 300 ms, CallContact at t=0 and Chat at t=100 ms reach the target at about t=300 and
            // t=400 ms. The continuation task is discarded, so an exception thrown by the action
            // stays on that task. A negative ActionPostpone other than minus one millisecond makes
            // Task.Delay throw here, on the caller's thread.
            Task.Delay(configuration.ActionPostpone).ContinueWith(_ => action());
        }
    }

    public class CommunicatorActionPostponeProxyConfiguration
    {
        /// <summary>
        /// Read on every scheduled command, so a change affects later commands.
        /// </summary>
        public TimeSpan ActionPostpone { get; set; } = TimeSpan.FromMilliseconds(300);
    }
}
