/*
 * Takes Office's COM requests to start a conversation and turns each one into a single call on the
 * injected ICommunicatorClient. StartConversation logs the request context, then chooses a private
 * helper by modality: instant message, audio or video. Each helper asks the shared
 * AutomationContextHelper for a target (an email, or for audio a phone number first) from the
 * context types, context data and participant URIs. If no target is found, the helper only logs
 * and Office gets no error. A new ConversationWindow is returned every time, whatever the helpers
 * did.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CommunicationContract;
using NLog;
using OfficeIntegrationServer.Uc.Contact;

namespace OfficeIntegrationServer.Uc.Automation
{
    [ComVisible(true)]
    public class Automation : Microsoft.Office.Uc.Automation
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Created once in the constructor. StartConversation's logging and all three helpers use
        /// it to read targets out of the same context arrays.
        /// </summary>
        private readonly AutomationContextHelper automationContextHelper;
        private readonly ICommunicatorClient communicatorClient;

        public Automation(ICommunicatorClient communicatorClient)
        {
            this.communicatorClient = communicatorClient;
            automationContextHelper = new AutomationContextHelper();
        }

        public void LaunchAddContactWizard(string contactEmail = "0") => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.ConversationWindow StartConversation(
            Microsoft.Office.Uc.AutomationModalities conversationModes, string[] participantUris,
            Microsoft.Office.Uc.AutomationModalitySettings[] contextTypes, object[] contextData)
        {
            logger.Debug($"Conversation with mode {conversationModes} " +
                         $"And context {automationContextHelper.BuildContextString(contextTypes, contextData, participantUris)}.");
            // Modalities other than the three listed match no case, so nothing is started, but a
            // window is still returned below.
            switch (conversationModes)
            {
                case Microsoft.Office.Uc.AutomationModalities.automationModality_InstantMessage:
                    StartChat(participantUris, contextTypes, contextData);
                    break;
                case Microsoft.Office.Uc.AutomationModalities.automationModality_Audio:
                    StartCall(participantUris, contextTypes, contextData);
                    break;
                case Microsoft.Office.Uc.AutomationModalities.automationModality_Video:
                    StartVideoCall(participantUris, contextTypes, contextData);
                    break;
            }

            // Returned even when no contact was recognized or the modality was ignored, so the
            // caller cannot tell from it whether anything started.
            return new ConversationWindow();
        }

        public Microsoft.Office.Uc.ConversationWindow JoinConference(string conferenceUrl) => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation StartConversationEx(Microsoft.Office.Uc.AutomationModalities conversationModes,
            string[] participantUris, Microsoft.Office.Uc.AutomationModalitySettings[] contextTypes, object[] contextDatas,
            [IUnknownConstant] object callback, object state) => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation JoinConferenceEx(string conferenceUrl, long parentHWND = 0L, [IUnknownConstant] object callback = null, object state = null) =>
            throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.ConversationWindow GetConversationWindow(Microsoft.Office.Uc.Conversation conversation) =>
            throw new LoggedNotImplementedException();

        private void StartChat(string[] participantUris, Microsoft.Office.Uc.AutomationModalitySettings[] contextTypes,
            object[] contextData)
        {
            // A null result means the context held no recognizable email; that case is only logged
            // at Info level.
            var email = automationContextHelper.GetEmail(contextTypes, contextData, participantUris);
            if (email != null)
            {
                logger.Info($"Initiating chat with {email}");
                communicatorClient.Chat(email);
            }
            else
            {
                logger.Info("Unable to initiate chat. Contact email was not recognized.");
            }
        }

        private void StartCall(string[] participantUris, Microsoft.Office.Uc.AutomationModalitySettings[] contextTypes,
            object[] contextData)
        {
            // A phone number takes priority over an email. If the context yields both, only
            // CallPhoneNumber runs, because the early return skips the email lookup below.
            var phoneNumber = automationContextHelper.GetPhoneNumber(contextTypes, contextData, participantUris);
            if (phoneNumber != null)
            {
                logger.Info($"Initiating call by phone number {phoneNumber}");
                communicatorClient.CallPhoneNumber(phoneNumber);
                return;
            }

            // Reached only when no phone number was found. It falls back to calling the contact by
            // email.
            var email = automationContextHelper.GetEmail(contextTypes, contextData, participantUris);
            if (email != null)
            {
                logger.Info($"Initiating call by email {email}");
                communicatorClient.CallContact(email);
                return;
            }

            logger.Info("Unable to initiate call. Contact was not recognized.");
        }

        private void StartVideoCall(string[] participantUris, Microsoft.Office.Uc.AutomationModalitySettings[] contextTypes,
            object[] contextData)
        {
            // Video calls are placed by email only; a phone number in the context is not consulted
            // here.
            var email = automationContextHelper.GetEmail(contextTypes, contextData, participantUris);
            if (email != null)
            {
                logger.Info($"Initiating video call to {email}");
                communicatorClient.VideoCall(email);
            }
            else
            {
                logger.Info("Unable to initiate call. Contact email was not recognized.");
            }
        }
    }
}
