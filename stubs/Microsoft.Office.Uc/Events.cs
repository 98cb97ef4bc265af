// Stand-in for the interop assembly of Office's UC type library (Uc.tlb), which no registry
// serves. This file: events, in the style of an imported type library. `_IXEvents` is the
// event source interface that a class names in [ComSourceInterfaces]; `_IXEvents_Event` holds
// the .NET events that the coclass interface `X` exposes; `_IXEvents_OnYEventHandler` is the
// delegate of event OnY. Only the events the Outlook stand-in subscribes to (OnShuttingDown,
// OnContactInformationChanged) are declared on the interfaces; the other delegates exist because
// the program's classes declare events of those types.
// Also here: _IContactsAndGroupsCallback, the callback a caller of ContactManager.Lookup passes.
using System.Runtime.InteropServices;

namespace Microsoft.Office.Uc
{
    // ---------------------------------------------------------------- integration object

    [ComVisible(true)]
    [Guid("059D9FEB-62BF-4709-9DE7-26E7BDBFE6BF")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IUCOfficeIntegrationEvents
    {
        void OnShuttingDown();
    }

    public delegate void _IUCOfficeIntegrationEvents_OnShuttingDownEventHandler();

    [ComVisible(false)]
    [Guid("483F7B00-4E99-4DE4-9D97-4AE18BDDBF78")]
    public interface _IUCOfficeIntegrationEvents_Event
    {
        /// <summary>Raised when the server stops; Office then lets go of the provider.</summary>
        event _IUCOfficeIntegrationEvents_OnShuttingDownEventHandler OnShuttingDown;
    }

    // ---------------------------------------------------------------- contact

    [ComVisible(true)]
    [Guid("60F64D70-B1C5-4138-9217-8C57B85411C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IContactEvents
    {
        void OnContactInformationChanged(Contact source, ContactInformationChangedEventData eventData);
    }

    public delegate void _IContactEvents_OnContactInformationChangedEventHandler(Contact source,
        ContactInformationChangedEventData eventData);

    public delegate void _IContactEvents_OnSettingChangedEventHandler(Contact source, object eventData);

    public delegate void _IContactEvents_OnUriChangedEventHandler(Contact source, object eventData);

    [ComVisible(false)]
    [Guid("10A05A80-85D2-4668-8C40-C4FCC3CABE7A")]
    public interface _IContactEvents_Event
    {
        /// <summary>Raised with the kinds of information that changed (presence, attribution).</summary>
        event _IContactEvents_OnContactInformationChangedEventHandler OnContactInformationChanged;
    }

    // ---------------------------------------------------------------- contact manager

    [ComVisible(true)]
    [Guid("C845E53C-A8FD-41C5-9B9D-7BEF5E57D559")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IContactManagerEvents
    {
    }

    public delegate void _IContactManagerEvents_OnGroupAddedEventHandler(ContactManager source, object eventData);

    public delegate void _IContactManagerEvents_OnGroupRemovedEventHandler(ContactManager source, object eventData);

    public delegate void _IContactManagerEvents_OnSearchProviderStateChangedEventHandler(ContactManager source,
        object eventData);

    [ComVisible(false)]
    [Guid("6982C783-B6CF-4EB5-BEA2-ADD529D59661")]
    public interface _IContactManagerEvents_Event
    {
    }

    /// <summary>
    /// Implemented by a caller of ContactManager.Lookup and passed as its callback: OnLookup is
    /// called with the contact manager, the lookup result (the program passes null) and the
    /// completed operation.
    /// </summary>
    [ComVisible(true)]
    [Guid("DA0DDF54-5A4A-4904-8C29-DCAF4C4C0BA7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IContactsAndGroupsCallback
    {
        void OnLookup(ContactManager source, object lookupResult, AsynchronousOperation asyncOperation);
    }

    // ---------------------------------------------------------------- client

    [ComVisible(true)]
    [Guid("106060AE-1BE0-4A90-B69D-797B17431383")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ILyncClientEvents
    {
    }

    public delegate void _ILyncClientEvents_OnStateChangedEventHandler(LyncClient source, object eventData);

    public delegate void _ILyncClientEvents_OnNotificationReceivedEventHandler(LyncClient source, object eventData);

    public delegate void _ILyncClientEvents_OnCredentialRequestedEventHandler(LyncClient source, object eventData);

    public delegate void _ILyncClientEvents_OnSignInDelayedEventHandler(LyncClient source, object eventData);

    public delegate void _ILyncClientEvents_OnCapabilitiesChangedEventHandler(LyncClient source, object eventData);

    public delegate void _ILyncClientEvents_OnDelegatorClientAddedEventHandler(LyncClient source, object eventData);

    public delegate void _ILyncClientEvents_OnDelegatorClientRemovedEventHandler(LyncClient source, object eventData);

    [ComVisible(false)]
    [Guid("A9059ABF-DEE6-4B60-8717-7F48815417A1")]
    public interface _ILyncClientEvents_Event
    {
    }

    // ---------------------------------------------------------------- self

    [ComVisible(true)]
    [Guid("7FAF0DC4-3AED-45A5-A399-053C0C651A5A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _ISelfEvents
    {
    }

    public delegate void _ISelfEvents_OnPhonesChangedEventHandler(Self source, object eventData);

    public delegate void _ISelfEvents_OnResiliencyModeChangedEventHandler(Self source, object eventData);

    [ComVisible(false)]
    [Guid("090F97D7-2347-4475-B32D-60250C46769E")]
    public interface _ISelfEvents_Event
    {
    }

    // ---------------------------------------------------------------- conversation manager

    [ComVisible(true)]
    [Guid("B2648E88-4C1B-48B9-A234-C161AF810262")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IConversationManagerEvents
    {
    }

    public delegate void _IConversationManagerEvents_OnConversationAddedEventHandler(ConversationManager source,
        object eventData);

    public delegate void _IConversationManagerEvents_OnConversationRemovedEventHandler(ConversationManager source,
        object eventData);

    public delegate void _IConversationManagerEvents_OnSummarizerStatesChangedEventHandler(ConversationManager source,
        object eventData);

    [ComVisible(false)]
    [Guid("AC99CC06-8231-4F27-9F74-521BC8278987")]
    public interface _IConversationManagerEvents_Event
    {
    }

    // ---------------------------------------------------------------- conversation window

    [ComVisible(true)]
    [Guid("AFF9A699-D55C-4E5E-94CD-2097E7EDEA7D")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IConversationWindowEvents
    {
    }

    public delegate void _IConversationWindowEvents_OnNeedsSizeChangeEventHandler(ConversationWindow source,
        object eventData);

    public delegate void _IConversationWindowEvents_OnNeedsAttentionEventHandler(ConversationWindow source,
        object eventData);

    [ComVisible(false)]
    [Guid("6AC2C7C1-B2EF-4C23-8DA4-FA19527BC21D")]
    public interface _IConversationWindowEvents_Event
    {
    }
}
