/*
 * A COM-visible conversation manager that implements the Office UC IConversationManager interface.
 * ComSourceInterfaces registers _IConversationManagerEvents as its event source, so COM clients
 * can attach handlers to its three events. An instance is passed into OfficeClient through
 * ClientFactory and exposed as its ConversationManager property. SummarizerStates is the one
 * member that returns a value.
 */
using System.Runtime.InteropServices;
using ConversationCollection = Microsoft.Office.Uc.ConversationCollection;
using ConversationSummarizerStates = Microsoft.Office.Uc.ConversationSummarizerStates;
using IConversationManager = Microsoft.Office.Uc.IConversationManager;
using PreviousConversationsManagerDictionary = Microsoft.Office.Uc.PreviousConversationsManagerDictionary;
using VoiceMailsManager = Microsoft.Office.Uc.VoiceMailsManager;
using _IConversationManagerEvents_OnConversationAddedEventHandler =
    Microsoft.Office.Uc._IConversationManagerEvents_OnConversationAddedEventHandler;
using _IConversationManagerEvents_OnConversationRemovedEventHandler =
    Microsoft.Office.Uc._IConversationManagerEvents_OnConversationRemovedEventHandler;
using _IConversationManagerEvents_OnSummarizerStatesChangedEventHandler =
    Microsoft.Office.Uc._IConversationManagerEvents_OnSummarizerStatesChangedEventHandler;

namespace OfficeIntegrationServer.Uc.Client
{
    /// <summary>
    ///     Manages conversations.
    ///     Does not support refills.
    /// </summary>
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(Microsoft.Office.Uc._IConversationManagerEvents))]
    public class OfficeConversationManager : Microsoft.Office.Uc.ConversationManager, IConversationManager
    {
        /// <summary>
        /// default(ConversationSummarizerStates) is the enum's zero value. It is returned on every
        /// read and never changes, since nothing in the class assigns summarizer state.
        /// </summary>
        public ConversationSummarizerStates SummarizerStates => default(ConversationSummarizerStates);
        public ConversationCollection Conversations => throw new LoggedNotImplementedException();
        public VoiceMailsManager VoiceMailsManager => throw new LoggedNotImplementedException();
        public PreviousConversationsManagerDictionary PreviousConversationsManagers => throw new LoggedNotImplementedException();
        public Microsoft.Office.Uc.Conversation AddConversation() => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.Conversation JoinConference(string conferenceUrl) => throw new LoggedNotImplementedException();
        
        /// <summary>
        /// These three events make up the _IConversationManagerEvents source declared on the class.
        /// </summary>
        public event _IConversationManagerEvents_OnConversationAddedEventHandler OnConversationAdded;
        public event _IConversationManagerEvents_OnConversationRemovedEventHandler OnConversationRemoved;
        public event _IConversationManagerEvents_OnSummarizerStatesChangedEventHandler OnSummarizerStatesChanged;
    }
}
