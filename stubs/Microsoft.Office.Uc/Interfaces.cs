// Stand-in for the interop assembly of Office's UC type library (Uc.tlb), which no registry
// serves. This file: the interfaces and, in the style of an imported type library, the
// coclass interfaces (a coclass `X` is an interface deriving from its default interface `IX`
// and, when it raises events, from `_IXEvents_Event`). Interfaces carry only the members that
// the program's own code or the Outlook stand-in calls through them; the implementing classes
// keep their other members as plain public members.
// There is no ComImport anywhere: nothing here is registered with COM, and the program's classes
// implement these interfaces (Marshal.GetComInterfaceForObject hands them out as managed COM
// interfaces).
using System.Reflection;
using System.Runtime.InteropServices;

[assembly: ComVisible(true)]
// The type library this assembly stands in for (the one Office registers under HKCR\TypeLib).
[assembly: Guid("B9AA1F11-F480-4054-A84E-B5D9277E40A8")]
[assembly: AssemblyDescription("Stand-in for the interop assembly of Office's UC type library (Uc.tlb).")]

namespace Microsoft.Office.Uc
{
    // ---------------------------------------------------------------- integration object

    /// <summary>The object Office creates from the IM provider's COM class.</summary>
    [ComVisible(true)]
    [Guid("06013852-E0DE-4AB9-8DD9-948767091556")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IUCOfficeIntegration
    {
        string GetAuthenticationInfo(string version);

        OIFeature GetSupportedFeatures(string version);

        /// <summary>A Client (LyncClient) for OIInterface.Client, an Automation for OIInterface.Automation.</summary>
        object GetInterface(string version, OIInterface oInterface);
    }

    /// <summary>
    /// This plain interface has no ComImport or CoClass attribute, so "new UCOfficeIntegration()"
    /// does not compile. A type-library import marks its coclass interface with CoClass, which lets
    /// it be created with new.
    /// </summary>
    [ComVisible(true)]
    [Guid("06013852-E0DE-4AB9-8DD9-948767091556")]
    public interface UCOfficeIntegration : IUCOfficeIntegration, _IUCOfficeIntegrationEvents_Event
    {
    }

    // ---------------------------------------------------------------- client

    [ComVisible(true)]
    [Guid("F7E334DA-AF4C-4DCD-B221-6664C57D426B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IClient
    {
        ClientState State { get; }

        /// <summary>The signed-in user's uri.</summary>
        string Uri { get; }

        Self Self { get; }

        ContactManager ContactManager { get; }

        AsynchronousOperation SignIn(string userUri = "0", string domainAndUsername = "0", string password = "0",
            object communicatorClientCallback = null, object state = null);
    }

    [ComVisible(true)]
    [Guid("FD4D37CA-73AD-4AD0-BA8A-169FA0C5FF31")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILyncClient : IClient
    {
        ClientType Type { get; }

        LyncClientCapabilityTypes Capabilities { get; }
    }

    /// <summary>What GetInterface(OIInterface.Client) hands out.</summary>
    [ComVisible(true)]
    [Guid("F7E334DA-AF4C-4DCD-B221-6664C57D426B")]
    public interface Client : IClient
    {
    }

    /// <summary>A Client with the richer ILyncClient; the program's client implements this one.</summary>
    [ComVisible(true)]
    [Guid("FD4D37CA-73AD-4AD0-BA8A-169FA0C5FF31")]
    public interface LyncClient : ILyncClient, Client, _ILyncClientEvents_Event
    {
    }

    [ComVisible(true)]
    [Guid("E7D354E2-9FB3-4026-82EF-F989CF18B84E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ISelf
    {
        /// <summary>The signed-in user's own contact.</summary>
        Contact Contact { get; }
    }

    [ComVisible(true)]
    [Guid("E7D354E2-9FB3-4026-82EF-F989CF18B84E")]
    public interface Self : ISelf, _ISelfEvents_Event
    {
    }

    // ---------------------------------------------------------------- contacts

    [ComVisible(true)]
    [Guid("2D4FAA21-B6CB-435E-AB32-90C66615209B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IContact
    {
        string Uri { get; }

        object GetContactInformation(ContactInformationType contactInformationType);

        ContactInformationDictionary BatchGetContactInformation(ContactInformationType[] contactInformationTypes);

        bool CanStart(ModalityTypes modalityTypes);
    }

    [ComVisible(true)]
    [Guid("2D4FAA21-B6CB-435E-AB32-90C66615209B")]
    public interface Contact : IContact, _IContactEvents_Event
    {
    }

    [ComVisible(true)]
    [Guid("5334673F-B6A1-4ED0-864B-C90F485816CF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IContactInformationDictionary
    {
        int Count { get; }

        ContactInformationType[] Keys { get; }

        object[] Values { get; }

        object this[ContactInformationType key] { get; }
    }

    [ComVisible(true)]
    [Guid("5334673F-B6A1-4ED0-864B-C90F485816CF")]
    public interface ContactInformationDictionary : IContactInformationDictionary
    {
    }

    [ComVisible(true)]
    [Guid("83A4DAF2-9ABE-4E52-87A7-19EBE0299E7E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IContactInformationChangedEventData
    {
        ContactInformationType[] ChangedContactInformation { get; }
    }

    [ComVisible(true)]
    [Guid("83A4DAF2-9ABE-4E52-87A7-19EBE0299E7E")]
    public interface ContactInformationChangedEventData : IContactInformationChangedEventData
    {
    }

    [ComVisible(true)]
    [Guid("F3AC8C04-6883-484C-ADB5-072C405DF994")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IPresenceCapability
    {
        /// <summary>The higher, the more available the endpoint.</summary>
        int Availability { get; }

        bool CanCapture { get; }

        bool CanRender { get; }

        PresenceCapabilityType Type { get; }
    }

    [ComVisible(true)]
    [Guid("F3AC8C04-6883-484C-ADB5-072C405DF994")]
    public interface PresenceCapability : IPresenceCapability
    {
    }

    [ComVisible(true)]
    [Guid("1B50A48C-AA60-4E01-B146-E9CC328A806D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IContactManager
    {
        /// <summary>Null when the uri names no contact.</summary>
        Contact GetContactByUri(string contactUri);

        /// <summary>contactsAndGroupsCallback, when it is an _IContactsAndGroupsCallback, gets OnLookup.</summary>
        AsynchronousOperation Lookup(string lookupString, object contactsAndGroupsCallback = null, object state = null);

        ContactSubscription CreateSubscription();
    }

    [ComVisible(true)]
    [Guid("1B50A48C-AA60-4E01-B146-E9CC328A806D")]
    public interface ContactManager : IContactManager, _IContactManagerEvents_Event
    {
    }

    [ComVisible(true)]
    [Guid("4B9F4DEC-9BD1-46CC-A4EF-E4BF875B303A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IContactSubscription
    {
        Contact[] Contacts { get; }

        void AddContact(Contact contact);

        void AddContactByUri(string contactUri);

        void AddContacts(Contact[] contacts);

        void RemoveContact(Contact contact);

        void Subscribe(ContactSubscriptionRefreshRate subscriptionFreshness, ContactInformationType[] contactInformationTypes);

        void Unsubscribe();
    }

    [ComVisible(true)]
    [Guid("4B9F4DEC-9BD1-46CC-A4EF-E4BF875B303A")]
    public interface ContactSubscription : IContactSubscription
    {
    }

    [ComVisible(true)]
    [Guid("79772E04-5974-469C-9288-8374050496D6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAsynchronousOperation
    {
        int StatusCode { get; }

        bool IsCompleted { get; }

        bool IsSucceeded { get; }
    }

    [ComVisible(true)]
    [Guid("79772E04-5974-469C-9288-8374050496D6")]
    public interface AsynchronousOperation : IAsynchronousOperation
    {
    }

    // ---------------------------------------------------------------- conversations and automation

    [ComVisible(true)]
    [Guid("B6B68A32-3700-4335-AF3B-7DEA2A63F4C0")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IConversationManager
    {
    }

    [ComVisible(true)]
    [Guid("B6B68A32-3700-4335-AF3B-7DEA2A63F4C0")]
    public interface ConversationManager : IConversationManager, _IConversationManagerEvents_Event
    {
    }

    [ComVisible(true)]
    [Guid("685BCEF2-1DC9-454D-AE36-B8F8F9A1CCA5")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAutomation
    {
        /// <summary>conversationModes: 1 chat, 2 audio, 4 video (AutomationModalities).</summary>
        ConversationWindow StartConversation(AutomationModalities conversationModes, string[] participantUris,
            AutomationModalitySettings[] contextTypes, object[] contextData);
    }

    [ComVisible(true)]
    [Guid("685BCEF2-1DC9-454D-AE36-B8F8F9A1CCA5")]
    public interface Automation : IAutomation
    {
    }

    [ComVisible(true)]
    [Guid("CF38F173-B129-4CF9-B2C2-A84E3964990C")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IConversationWindow
    {
    }

    [ComVisible(true)]
    [Guid("CF38F173-B129-4CF9-B2C2-A84E3964990C")]
    public interface ConversationWindow : IConversationWindow, _IConversationWindowEvents_Event
    {
    }

    // ---------------------------------------------------------------- types the program only passes on
    // Named by the program's signatures (parameters, results, properties that throw or are never
    // called through an interface); nothing calls members on them.

    [ComVisible(true), Guid("0F9E6D4A-84AB-40ED-8590-03E07627EF86"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Conversation { }

    [ComVisible(true), Guid("F626D545-4FAF-4F48-8E22-DAC9F3053C7F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ConversationCollection { }

    [ComVisible(true), Guid("3D813504-63F3-4DCA-97F1-5F11394045A5"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface PreviousConversationsManagerDictionary { }

    [ComVisible(true), Guid("C80A5CFA-708E-46B3-9E11-1190B2E2BDFB"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface VoiceMailsManager { }

    [ComVisible(true), Guid("C5426A96-656F-47DC-A088-FE3A3250DAC4"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ConferenceScheduler { }

    [ComVisible(true), Guid("74C20AF6-396B-4B3A-A804-AF9B863CEE71"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface SignInConfiguration { }

    [ComVisible(true), Guid("8D2623C0-BD0C-4062-8197-B63D2BA49E20"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DeviceManager { }

    [ComVisible(true), Guid("53D5F8CF-C855-4A4C-BE7C-AF80588DB89D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DelegatorClient { }

    [ComVisible(true), Guid("5D6A3570-7D8B-4588-8E72-E344FAAAA47D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Utilities { }

    [ComVisible(true), Guid("2CAF0A0F-6E30-4C0B-B383-252ABB5A7F95"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ApplicationRegistration { }

    [ComVisible(true), Guid("9384B328-992F-4DA8-A4C9-07CA717EA28E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Group { }

    [ComVisible(true), Guid("1972E9CE-FE57-4CE5-970D-1FFC5E032001"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface GroupCollection { }

    [ComVisible(true), Guid("2912EAB7-115D-404F-9EFD-37090782532F"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface DistributionGroup { }

    [ComVisible(true), Guid("717CE5CA-45DE-4B47-B297-889AAC1F072E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ContactSettingDictionary { }

    [ComVisible(true), Guid("A2EF1EC3-AC58-41CD-B56C-79D0F0233413"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IContactEndpoint { }

    [ComVisible(true), Guid("A2EF1EC3-AC58-41CD-B56C-79D0F0233413")]
    public interface ContactEndpoint : IContactEndpoint { }

    [ComVisible(true), Guid("55E20AE6-558B-40EF-A9E6-4ECC28730A22"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface Phone { }

    [ComVisible(true), Guid("277B8FCC-5073-4B58-8D4B-653A1DA34831"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface CustomAvailabilityState { }

    [ComVisible(true), Guid("C2265393-4CBE-41E9-9612-0BB8C099DBD3"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ILocaleString { }

    [ComVisible(true), Guid("12971C64-B3D0-4D5E-9244-7EB43C9BE2C0"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IAddress { }
}
