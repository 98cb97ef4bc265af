using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NLog;
using OfficeIntegrationServer.Uc.Operations;
using ClientType = Microsoft.Office.Uc.ClientType;
using ConversationManager = Microsoft.Office.Uc.ConversationManager;
using DelegatorClient = Microsoft.Office.Uc.DelegatorClient;
using DeviceManager = Microsoft.Office.Uc.DeviceManager;
using ILyncClient = Microsoft.Office.Uc.ILyncClient;
using LyncClient = Microsoft.Office.Uc.LyncClient;
using LyncClientCapabilityTypes = Microsoft.Office.Uc.LyncClientCapabilityTypes;
using Self = Microsoft.Office.Uc.Self;
using SignInConfiguration = Microsoft.Office.Uc.SignInConfiguration;
using Utilities = Microsoft.Office.Uc.Utilities;
using _ILyncClientEvents_OnCapabilitiesChangedEventHandler =
    Microsoft.Office.Uc._ILyncClientEvents_OnCapabilitiesChangedEventHandler;
using _ILyncClientEvents_OnCredentialRequestedEventHandler =
    Microsoft.Office.Uc._ILyncClientEvents_OnCredentialRequestedEventHandler;
using _ILyncClientEvents_OnDelegatorClientAddedEventHandler =
    Microsoft.Office.Uc._ILyncClientEvents_OnDelegatorClientAddedEventHandler;
using _ILyncClientEvents_OnDelegatorClientRemovedEventHandler =
    Microsoft.Office.Uc._ILyncClientEvents_OnDelegatorClientRemovedEventHandler;
using _ILyncClientEvents_OnNotificationReceivedEventHandler =
    Microsoft.Office.Uc._ILyncClientEvents_OnNotificationReceivedEventHandler;
using _ILyncClientEvents_OnSignInDelayedEventHandler = Microsoft.Office.Uc._ILyncClientEvents_OnSignInDelayedEventHandler;
using _ILyncClientEvents_OnStateChangedEventHandler = Microsoft.Office.Uc._ILyncClientEvents_OnStateChangedEventHandler;

namespace OfficeIntegrationServer.Uc.Client
{
    /// <summary>
    ///     Client management for VSTO.
    ///     Includes client initialization, though it skeleton based
    /// </summary>
    [ComVisible(true)] //!**IMPORTANT**!! 
    //Microsoft.Uc.Office server identifies server implementor class with a GUID. A not visible class or without an interface won't do it
    [ComSourceInterfaces(typeof(Microsoft.Office.Uc._ILyncClientEvents))]
    public class OfficeClient : LyncClient, ILyncClient
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ISelfFactory selfFactory;

        /// <summary>
        ///     Constructor changed to be able to use Dependency Injection.
        /// </summary>
        /// <param name="contactManager"></param>
        /// <param name="conversationManager"></param>
        /// <param name="selfFactory"></param>
        public OfficeClient(Microsoft.Office.Uc.ContactManager contactManager,
            ConversationManager conversationManager, ISelfFactory selfFactory)
        {
            ContactManager = contactManager;
            ConversationManager = conversationManager;
            this.selfFactory = selfFactory;
        }

        public event _ILyncClientEvents_OnStateChangedEventHandler OnStateChanged;
        public event _ILyncClientEvents_OnNotificationReceivedEventHandler OnNotificationReceived;
        public event _ILyncClientEvents_OnCredentialRequestedEventHandler OnCredentialRequested;
        public event _ILyncClientEvents_OnSignInDelayedEventHandler OnSignInDelayed;
        public event _ILyncClientEvents_OnCapabilitiesChangedEventHandler OnCapabilitiesChanged;
        public event _ILyncClientEvents_OnDelegatorClientAddedEventHandler OnDelegatorClientAdded;
        public event _ILyncClientEvents_OnDelegatorClientRemovedEventHandler OnDelegatorClientRemoved;

        /// <summary>
        /// Stays uninitialized until SignIn succeeds; a failed sign-in leaves it unchanged.
        /// </summary>
        public Microsoft.Office.Uc.ClientState State { get; private set; } = Microsoft.Office.Uc.ClientState.ucClientStateUninitialized;

        /// <summary>
        /// Fixed client type reported to Office.
        /// </summary>
        public ClientType Type => (ClientType) 1;

        /// <summary>
        ///     Self uri.
        ///     Required for certifications configuration checkup, otherwise skipping 
        /// </summary>
        public string Uri { get; private set; }

        /// <summary>
        ///     The Self property gets the Self object, which provides all the self presence experience for a given client.
        ///     These include: setting self user's status or note, selecting available endpoints,
        ///     eligible for a user in the My Status menu, custom states, channel states, state transitions and other self user
        ///     actions.
        /// </summary>
        public Self Self { get; private set; }

        public Microsoft.Office.Uc.ContactManager ContactManager { get; }
        public Microsoft.Office.Uc.ConversationManager ConversationManager { get; }

        public Microsoft.Office.Uc.ConferenceScheduler ConferenceScheduler
        {
            get => throw new LoggedNotImplementedException();
        }

        public SignInConfiguration SignInConfiguration => throw new LoggedNotImplementedException();

        /// <summary>
        ///     Allowed capabilities, which comes from skeleton.
        ///     Actually return supported capabilities of integration.
        /// </summary>
        public LyncClientCapabilityTypes Capabilities => (LyncClientCapabilityTypes) 307;

        public DeviceManager DeviceManager => throw new LoggedNotImplementedException();
        public DelegatorClient[] DelegatorClients => throw new LoggedNotImplementedException();
        public Utilities Utilities => throw new LoggedNotImplementedException();
        public bool InSuppressedMode => throw new LoggedNotImplementedException();

        /// <summary>
        ///     Performs xs-lyn sign in, but not in literal sense.
        ///     Sets up ContactManager's own contact instead,
        ///     which assumes integration with single user in a single system.
        /// </summary>
        /// <param name="userUri"></param>
        /// <param name="domainAndUsername">unused</param>
        /// <param name="password">unused</param>
        /// <param name="communicatorClientCallback"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public Microsoft.Office.Uc.AsynchronousOperation SignIn(string userUri = "0", string domainAndUsername = "0",
            string password = "0", [IUnknownConstant] object communicatorClientCallback = null, object state = null)
        {
            logger.Info("Signing in.");

            try
            {
                // Self, Uri and State are set in this order, so a failure inside Create leaves all
                // three unchanged.
                var self = selfFactory.Create();
                Self = self;
                Uri = self.Contact.Uri;
                // Only reached once the self contact was built, so a signed-in state always comes
                // with a Uri.
                State = Microsoft.Office.Uc.ClientState.ucClientStateSignedIn;

                logger.Info($"Successfully signed in with {Uri}.");
                return new CompletedAsyncOperation(OperationStatusCode.Succeeded);
            }
            catch (Exception e)
            {
                logger.Error(e, "Error signing in.");
                return new CompletedAsyncOperation(OperationStatusCode.Failed);
            }
        }

        public Microsoft.Office.Uc.AsynchronousOperation SignOut([IUnknownConstant] object communicatorClientCallback,
            object state)
        {
            // Logged before throwing so the request is visible even if the exception is lost
            // across COM.
            logger.Info("Sign out called.");
            throw new LoggedNotImplementedException();
        }

        public Microsoft.Office.Uc.ApplicationRegistration CreateApplicationRegistration(string appGuid, string appName) =>
            throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation Initialize(string clientName, string version = "0",
            string clientShortName = "0", string clientNameAbbreviation = "0", string clientLongName = "0",
            Microsoft.Office.Uc.SupportedFeatures supportedFeatures = (Microsoft.Office.Uc.SupportedFeatures)(-1),
            [IUnknownConstant] object communicatorClientCallback = null, object state = null) =>
            throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation Shutdown([IUnknownConstant] object communicatorClientCallback,
            object state) =>
            throw new LoggedNotImplementedException();
    }
}
