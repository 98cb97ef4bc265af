// Stand-in for the interop assembly of Office's UC type library (Uc.tlb), which no registry
// serves. This file: the enumerations. Each enum carries the members that the project's files
// name; where the code casts numbers, the numbers keep their meaning.
using System;

namespace Microsoft.Office.Uc
{
    /// <summary>Kind of client. The program reports (ClientType)1; no member is named.</summary>
    public enum ClientType
    {
    }

    public enum ClientState
    {
        ucClientStateUninitialized = 0,
        ucClientStateSignedIn = 1
    }

    /// <summary>Capabilities of a client. The program reports (LyncClientCapabilityTypes)307.</summary>
    [Flags]
    public enum LyncClientCapabilityTypes
    {
    }

    /// <summary>Features a client supports; (SupportedFeatures)(-1) means all of them.</summary>
    [Flags]
    public enum SupportedFeatures
    {
    }

    /// <summary>Features that the integration object advertises to Office.</summary>
    [Flags]
    public enum OIFeature
    {
        oiFeature_Client = 1,
        oiFeature_Automation = 2
    }

    /// <summary>Interfaces Office asks the integration object for (GetInterface).</summary>
    public enum OIInterface
    {
        Client = 0,
        Automation = 1
    }

    /// <summary>Modes a conversation is started in: 1 chat, 2 audio, 4 video.</summary>
    [Flags]
    public enum AutomationModalities
    {
        automationModality_InstantMessage = 1,
        automationModality_Audio = 2,
        automationModality_Video = 4
    }

    /// <summary>Kind of each context entry that accompanies an automation request.</summary>
    public enum AutomationModalitySettings
    {
        SipUri = 0
    }

    /// <summary>The pieces of information Office asks a contact for.</summary>
    public enum ContactInformationType
    {
        contactInformationType_Availability = 0,
        contactInformationType_Activity,
        contactInformationType_Title,
        contactInformationType_Attribution,
        contactInformationType_AutoReply,
        contactInformationType_ContactID,
        contactInformationType_DisplayName,
        contactInformationType_HomeLocations,
        contactInformationType_URI,
        contactInformationType_ContactType,
        contactInformationType_SourceNetworkType,
        contactInformationType_NearestMediaDisplayName,
        contactInformationType_SD_RTC_URI,
        contactInformationType_ContactCapabilitiesMessage,
        contactInformationType_ContactCapabilities,
        contactInformationType_ContactCapabilitiesDetails,
        contactInformationType_NoteType,
        contactInformationType_Email,
        contactInformationType_FirstName,
        contactInformationType_LastName,
        contactInformationType_Department,
        contactInformationType_Notes,
        contactInformationType_Company,
        contactInformationType_GroupName,
        contactInformationType_SystemContact,
        contactInformationType_SystemName,
        contactInformationType_Location,
        contactInformationType_DateTime,
        contactInformationType_Duration,
        contactInformationType_Subscribed,
        contactInformationType_ConferenceURI,
        contactInformationType_CustomActivity,
        contactInformationType_ContactCalendarState,
        contactInformationType_CalendarState,
        contactInformationType_CalendarStateService,
        contactInformationType_CalendarStateSource,
        contactInformationType_ContactFormattedAddress,
        contactInformationType_ContactFormattedAddressXml,
        contactInformationType_SystemMemberName,
        contactInformationType_ActivityDescription,
        contactInformationType_InternalActivityDescription,
        contactInformationType_CommonGroup,
        contactInformationType_ContactHomeLocations,
        contactInformationType_EndpointKey,
        contactInformationType_Phone,
        contactInformationType_ContactPhoneKeys,
        contactInformationType_SipUris,
        contactInformationType_EndpointKeys,
        contactInformationType_IsUnifiedMessagingEnabled,
        contactInformationType_CalendarStateRefreshTime,
        contactInformationType_CardDAV_URL,
        contactInformationType_OrganizationStructurePreview,
        contactInformationType_DelegatesMail,
        contactInformationType_DelegatesSDRURI,
        contactInformationType_DelegatesURI,
        contactInformationType_InstantMessageUri,
        // Spelled with the prefix twice, as the project's code names it.
        contactInformationType_contactInformationType_DelegatesName
    }

    /// <summary>A contact's availability, with the UC API's published values.</summary>
    public enum ContactAvailability
    {
        ucAvailabilityNone = 0,
        ucAvailabilityFree = 3500,
        ucAvailabilityFreeIdle = 5000,
        ucAvailabilityBusy = 6500,
        ucAvailabilityBusyIdle = 7500,
        ucAvailabilityDoNotDisturb = 9500,
        ucAvailabilityTemporarilyAway = 12500,
        ucAvailabilityAway = 15500,
        ucAvailabilityOffline = 18500
    }

    /// <summary>What a contact can do; each member is its own bit.</summary>
    [Flags]
    public enum ContactCapabilities
    {
        contactCapabilities_InstantMessaging = 0x1,
        contactCapabilities_AudioCalls = 0x2,
        contactCapabilities_VideoCalls = 0x4,
        contactCapabilities_AudioAndVideoCalls = 0x8,
        contactCapabilities_DesktopSharing = 0x10,
        contactCapabilities_EnterpriseVoIP = 0x20,
        contactCapabilities_PCtoPCVideoCalls = 0x40
    }

    public enum ContactType
    {
        ucContactType_CONTACT = 0,
        ucContactType_NONCONTACT = 1
    }

    public enum SourceNetworkType
    {
        sourceNetwork_NOT_APPLICABLE = 0,
        sourceNetwork_UNIFICATION_STORE = 1
    }

    public enum UnifiedCommunicationType
    {
        ucTypeOffice = 0
    }

    /// <summary>Modalities a contact can be reached in (Contact.CanStart).</summary>
    [Flags]
    public enum ModalityTypes
    {
        ucModalityType_Audio = 0x1,
        ucModalityType_Video = 0x2
    }

    public enum PresenceCapabilityType
    {
        capabilityType_InstantMessaging = 0,
        capabilityType_Audio = 1,
        capabilityType_Video = 2
    }

    public enum DefaultNoteType
    {
        DNT_RESPECT_DONOTDISTURB = 0
    }

    public enum ContactCalendarState
    {
        contactCalendarState_UNKNOWN = 0
    }

    /// <summary>How fresh a contact subscription is kept (ContactSubscription.Subscribe).</summary>
    public enum ContactSubscriptionRefreshRate
    {
    }

    /// <summary>Search providers; the program's default is (SearchProviders)0.</summary>
    [Flags]
    public enum SearchProviders
    {
    }

    /// <summary>Fields a search looks at; the program's default is (SearchFields)(-1), all of them.</summary>
    [Flags]
    public enum SearchFields
    {
    }

    /// <summary>Search options; the program's default is (SearchOptions)0.</summary>
    [Flags]
    public enum SearchOptions
    {
    }

    public enum SearchProviderStatusType
    {
    }

    public enum ContactSetting
    {
    }

    [Flags]
    public enum OrganizationStructureTypes
    {
    }

    public enum ContactEndpointType
    {
    }

    public enum PublishableContactInformationType
    {
    }

    public enum SettingItemTypeInternal
    {
    }

    /// <summary>The program returns default(ConversationSummarizerStates).</summary>
    [Flags]
    public enum ConversationSummarizerStates
    {
    }

    public enum AccessPermission
    {
    }
}
