/*
 * Presents a single URI to Office's unified-communications interface as a contact whose answers
 * come from two pieces of state: the Capabilities flags and a presence object. A zero Capabilities
 * value makes it a non-contact, which switches several answers to empty or not-applicable forms.
 * GetContactInformation answers the kinds it models itself and passes every other kind to
 * GetDefaultContactInformation, which returns fixed placeholders or throws for kinds it does not
 * list. Presence updates and attribution changes raise OnContactInformationChanged through
 * NotifyContactChanged, but only while officeState reports Office as up. Settings, groups,
 * endpoints and organization lookups throw, and their Can* checks return false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Hosting.Internal.Utils;
using Microsoft.Office.Uc;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.StateMonitoring.Office;
using OfficeIntegrationServer.StateMonitoring.Office.Messages;
using ModalityTypes = Microsoft.Office.Uc.ModalityTypes;
using SourceNetworkType = Microsoft.Office.Uc.SourceNetworkType;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Represents a contact or a non-contact in the Office.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(_IContactEvents))]
    public class OfficeContact : Microsoft.Office.Uc.Contact, IContact, _IContactEvents_Event
    {
        /// <summary>
        /// Generated fresh for each instance, so two contacts built for the same URI still get
        /// different Ids.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();

        /// <summary>
        /// Kinds reported as changed when Presence is assigned; Title is in the list because
        /// GetContactInformation answers Title with Presence.Activity, so an activity change also
        /// changes the title.
        /// </summary>
        private static readonly Microsoft.Office.Uc.ContactInformationType[] ContactPresenceChangedPropertiesMessage =
        {
            ContactInformationType.contactInformationType_Availability,
            ContactInformationType.contactInformationType_Title,
            ContactInformationType.contactInformationType_Activity,
            ContactInformationType.contactInformationType_Attribution
        };

        /// <summary>
        /// Sent on its own when only the attribution of the presence object changes.
        /// </summary>
        private static readonly Microsoft.Office.Uc.ContactInformationType[] ContactAttributionChangedPropertiesMessage =
        {
            ContactInformationType.contactInformationType_Attribution
        };
        
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Created once in the constructor and never replaced, so the AttributionChanged handler
        /// attached there stays attached for the contact's lifetime.
        /// </summary>
        private readonly OfficeContactPresence presence;
        private readonly IOfficeState officeState;
        private readonly MessageBus messageBus;

        public OfficeContact(string uri, ContactManager contactManager, IOfficeState officeState, MessageBus messageBus)
        {
            Guard.NotNull(uri, nameof(uri));
            Guard.NotNull(contactManager, nameof(contactManager));
            Guard.NotNull(officeState, nameof(officeState));
            Guard.NotNull(messageBus, nameof(messageBus));

            Uri = uri;
            ContactManager = contactManager;
            this.officeState = officeState;
            this.messageBus = messageBus;
            
            presence = new OfficeContactPresence();
            // Makes attribution changes on the presence object reach Office as a change of
            // contactInformationType_Attribution alone, without the availability and activity
            // kinds.
            presence.AttributionChanged += OnPresenceAttributionChanged;
        }

        public event _IContactEvents_OnContactInformationChangedEventHandler OnContactInformationChanged;

        public event _IContactEvents_OnSettingChangedEventHandler OnSettingChanged;

        public event _IContactEvents_OnUriChangedEventHandler OnUriChanged;

        public string Uri { get; }

        /// <summary>
        /// Settings and CustomGroups throw instead of returning an empty value; CanChangeSetting
        /// and CanMoveToGroup return false to match.
        /// </summary>
        public ContactSettingDictionary Settings => throw new LoggedNotImplementedException(this);

        public ContactManager ContactManager { get; }

        public GroupCollection CustomGroups => throw new LoggedNotImplementedException(this);

        public UnifiedCommunicationType UnifiedCommunicationType => UnifiedCommunicationType.ucTypeOffice;

        internal OfficeContactPresence Presence
        {
            get { return presence;}
            // Copies values into the existing presence object instead of replacing it, which keeps
            // the AttributionChanged subscription alive; only Activity and Availability are taken
            // from value, then the presence-related kinds are notified.
            set
            {
                presence.Activity = value.Activity;
                presence.Availability = value.Availability;
                NotifyContactChanged(ContactPresenceChangedPropertiesMessage);
            }
        }

        /// <summary>
        /// Zero means no capability flags at all; for example an empty capability list passed
        /// through ToOfficeContactCapabilities yields 0, so the contact answers with an empty
        /// ContactID array, ucContactType_NONCONTACT, sourceNetwork_NOT_APPLICABLE and no
        /// capability details.
        /// </summary>
        internal bool IsKnownContact => Capabilities != 0;

        /// internal so the service can determine if the contact is a known contact. 
        internal ContactCapabilities Capabilities { get; set; }

        /// <summary>
        /// Answers the kinds this contact models directly from Uri, Presence and Capabilities; any
        /// other kind goes to GetDefaultContactInformation, which throws NotImplementedException
        /// for kinds it does not list either.
        /// </summary>
        public object GetContactInformation(ContactInformationType contactInformationType)
        {
            switch (contactInformationType)
            {
                case ContactInformationType.contactInformationType_AutoReply:
                case ContactInformationType.contactInformationType_ContactID:
                    // AutoReply shares the ContactID answer: a one-element array holding the URI
                    // for a known contact, an empty string array otherwise.
                    return IsKnownContact? new[] { Uri } : new string[0];

                case ContactInformationType.contactInformationType_DisplayName:
                    // The URI doubles as the display name, for known contacts and non-contacts
                    // alike, since no separate name is held.
                    return new[] { Uri };

                case ContactInformationType.contactInformationType_HomeLocations:
                    return new ILocaleString[0];
                
                case ContactInformationType.contactInformationType_Availability:
                    return Presence.Availability;

                case ContactInformationType.contactInformationType_Activity:
                    return Presence.Activity;

                // Title and NearestMediaDisplayName both answer with the activity value rather
                // than a value of their own.
                case ContactInformationType.contactInformationType_Title:
                    return Presence.Activity;

                case ContactInformationType.contactInformationType_URI:
                    return Uri;
                
                case ContactInformationType.contactInformationType_ContactType:
                    return IsKnownContact ? ContactType.ucContactType_CONTACT : ContactType.ucContactType_NONCONTACT;

                case ContactInformationType.contactInformationType_SourceNetworkType:
                    return IsKnownContact ? SourceNetworkType.sourceNetwork_UNIFICATION_STORE : SourceNetworkType.sourceNetwork_NOT_APPLICABLE;
                
                case ContactInformationType.contactInformationType_NearestMediaDisplayName:
                    return Presence.Activity;

                case ContactInformationType.contactInformationType_SD_RTC_URI:
                    return Uri;

                case ContactInformationType.contactInformationType_Attribution:
                    return Presence.Attribution;

                case ContactInformationType.contactInformationType_ContactCapabilitiesMessage:
                    return BuildCapabilitiesMessage();

                // Returns the raw flags; IsKnownContact reads the same property, so a non-zero
                // value here always goes with the known-contact answers in this switch.
                case ContactInformationType.contactInformationType_ContactCapabilities:
                    return Capabilities;

                case ContactInformationType.contactInformationType_ContactCapabilitiesDetails:
                    return BuildCapabilitiesDetails();

                default:
                    return GetDefaultContactInformation(contactInformationType);
            }
        }

        /// <summary>
        /// Builds a comma-separated summary; the non-short-circuit | on the two HasFlag results
        /// means either flag of a pair is enough. Example: InstantMessaging and AudioCalls set
        /// gives "Chat, Audio calls"; zero flags give an empty string.
        /// </summary>
        private string BuildCapabilitiesMessage()
        {
            var capabilities = new List<string>();
            if (Capabilities.HasFlag(ContactCapabilities.contactCapabilities_InstantMessaging) |
                Capabilities.HasFlag(ContactCapabilities.contactCapabilities_DesktopSharing))
                capabilities.Add("Chat");
            if (Capabilities.HasFlag(ContactCapabilities.contactCapabilities_AudioCalls) |
                Capabilities.HasFlag(ContactCapabilities.contactCapabilities_EnterpriseVoIP))
                capabilities.Add("Audio calls");
            if (Capabilities.HasFlag(ContactCapabilities.contactCapabilities_VideoCalls) |
                Capabilities.HasFlag(ContactCapabilities.contactCapabilities_PCtoPCVideoCalls))
                capabilities.Add("Video calls");
            return string.Join(", ", capabilities);
        }

        /// <summary>
        /// HasFlag with a combined value is true only when both flags of the pair are set, unlike
        /// BuildCapabilitiesMessage, which accepts either; ToOfficeContactCapabilities always sets
        /// each pair together, so for flags it produces the two methods agree.
        /// </summary>
        private PresenceCapability[] BuildCapabilitiesDetails()
        {
            if (IsKnownContact)
            {
                var audioStatus = Capabilities.HasFlag(ContactCapabilities.contactCapabilities_AudioCalls | ContactCapabilities.contactCapabilities_EnterpriseVoIP);
                var videoStatus = Capabilities.HasFlag(ContactCapabilities.contactCapabilities_VideoCalls | ContactCapabilities.contactCapabilities_PCtoPCVideoCalls);
                var messagingStatus = Capabilities.HasFlag(ContactCapabilities.contactCapabilities_InstantMessaging | ContactCapabilities.contactCapabilities_DesktopSharing);

                // Always three entries in the order messaging, audio, video; an unavailable
                // modality reports availability 0 and false for both boolean arguments, while an
                // available one carries the contact's current availability cast to int.
                PresenceCapability[] capabilities =
                {
                    new OfficePresenceCapability(messagingStatus ? (int)presence.Availability : 0, messagingStatus, messagingStatus, PresenceCapabilityType.capabilityType_InstantMessaging),
                    new OfficePresenceCapability(audioStatus ? (int)presence.Availability : 0, audioStatus, audioStatus, PresenceCapabilityType.capabilityType_Audio),
                    new OfficePresenceCapability(videoStatus ? (int)presence.Availability : 0, videoStatus, videoStatus, PresenceCapabilityType.capabilityType_Video),
                };
                return capabilities;
            }
            // Non-contacts get an empty array, not three disabled entries.
            return new PresenceCapability[0];
        }

        /// <summary>
        /// Calls GetContactInformation once per requested kind, so a single unsupported kind throws
        /// and no dictionary is returned; a kind listed twice is fetched twice and ends up as one
        /// key.
        /// </summary>
        public ContactInformationDictionary BatchGetContactInformation(ContactInformationType[] contactInformationTypes)
        {
            var contactInformation = new OfficeContactInformationDictionary();
            foreach (ContactInformationType contactInformationType in contactInformationTypes)
            {
                contactInformation[contactInformationType] = GetContactInformation(contactInformationType);
            }
            return contactInformation;
        }

        public bool CanStart(ModalityTypes modalityTypes)
        {
            // True only when the value equals exactly Audio or Video; any other value, including
            // one combining several bits, gives false.
            return modalityTypes == ModalityTypes.ucModalityType_Audio || modalityTypes == ModalityTypes.ucModalityType_Video;
        }

        public AsynchronousOperation ChangeSetting(ContactSetting contactSettingType, object contactSettingValue,
            [IUnknownConstant] object contactCallback, object state)
        {
            throw new LoggedNotImplementedException(this);
        }

        public bool CanChangeSetting(ContactSetting contactSetting)
        {
            // Always false, matching ChangeSetting, which throws.
            return false;
        }

        private void OnPresenceAttributionChanged(object sender, EventArgs e)
        {
            NotifyContactChanged(ContactAttributionChangedPropertiesMessage);
        }

        /// <summary>
        /// Raises OnContactInformationChanged with the given kinds only while officeState reports
        /// Office up; a change made while it is down is dropped, not queued or replayed later.
        /// </summary>
        private void NotifyContactChanged(ContactInformationType[] changes)
        {
            if (officeState.OfficeUp)
            {
                logger.Trace($"Notifying {String.Join(", ", changes)} changed for contact {Uri}.");
                
                try
                {
                    // The null-conditional call skips raising when no handler is attached.
                    OnContactInformationChanged?.Invoke(this, new OfficeContactInformationChangedEventData(changes));
                }
                catch (Exception e)
                {
                    // If unable to fire the presence changed event, which normally happens since Office has stopped processing
                    // incoming events, then it is too late to call FireStopFinishedMessage, 
                    // so this calls OfficeNotificationFailedMessage so the process can exit.
                    logger.Warn(e, "Failed to notify contact properties changed.");
                    // Turns a failed notification into a bus message instead of rethrowing, so the
                    // Presence setter or attribution handler that triggered it never sees the
                    // exception.
                    messageBus.Publish(new OfficeNotificationFailedMessage());
                }
            }
        }
        
        /// <summary>
        /// Fallback for kinds GetContactInformation does not model: each listed kind gets a fixed
        /// placeholder of the form its group heading names, such as an empty string, null, an
        /// unknown calendar state, an empty typed array or false.
        /// </summary>
        private object GetDefaultContactInformation(ContactInformationType contactInformationType)
        {
            //
            // All data that are not annotated in this switch statement could be found under:
            //https://technet.microsoft.com/en-us/library/office-communicator-third-party-unified-communications-interface-reference(v=office.15)
            // 
            switch (contactInformationType)
            {
                case ContactInformationType.contactInformationType_NoteType:
                    return DefaultNoteType.DNT_RESPECT_DONOTDISTURB;
                
                //
                // Strings
                // 
                case ContactInformationType.contactInformationType_Email:
                    //fallthrough
                case ContactInformationType.contactInformationType_FirstName:
                    //fallthrough
                case ContactInformationType.contactInformationType_LastName:
                    //fallthrough
                case ContactInformationType.contactInformationType_Department:
                    //fallthrough
                case ContactInformationType.contactInformationType_Notes:
                    //fallthrough
                case ContactInformationType.contactInformationType_Company:
                    //fallthrough
                case ContactInformationType.contactInformationType_GroupName:
                    //fallthrough
                case ContactInformationType.contactInformationType_SystemContact:
                    //fallthrough
                case ContactInformationType.contactInformationType_SystemName:
                    //fallthrough
                case ContactInformationType.contactInformationType_Location:
                   // The string group returns empty strings rather than null.
                   return string.Empty;

                //
                // Nullables
                //
                case ContactInformationType.contactInformationType_DateTime:
                    //fallthrough
                case ContactInformationType.contactInformationType_Duration:
                    //fallthrough
                case ContactInformationType.contactInformationType_Subscribed:
                    //fallthrough
                case ContactInformationType.contactInformationType_ConferenceURI:
                    //fallthrough
                case ContactInformationType.contactInformationType_CustomActivity:
                    return null;

                //
                // Calendar
                //
                case ContactInformationType.contactInformationType_ContactCalendarState:
                    //fallthrough
                case ContactInformationType.contactInformationType_CalendarState:
                    //fallthrough
                case ContactInformationType.contactInformationType_CalendarStateService:
                    //fallthrough
                case ContactInformationType.contactInformationType_CalendarStateSource:
                    // Every calendar kind reports unknown, whatever the contact's presence.
                    return ContactCalendarState.contactCalendarState_UNKNOWN;

                //
                // Read/Write
                //
                case ContactInformationType.contactInformationType_ContactFormattedAddress:
                    //fallthrough
                case ContactInformationType.contactInformationType_ContactFormattedAddressXml:
                    return string.Empty;

                //
                // Arrays
                //
                case ContactInformationType.contactInformationType_SystemMemberName:
                    //fallthrough
                case ContactInformationType.contactInformationType_ActivityDescription:
                    //fallthrough
                case ContactInformationType.contactInformationType_InternalActivityDescription:
                    //fallthrough
                case ContactInformationType.contactInformationType_CommonGroup:
                    //fallthrough
                case ContactInformationType.contactInformationType_ContactHomeLocations:
                    //fallthrough
                case ContactInformationType.contactInformationType_EndpointKey:
                    //Contact is the only one the server handles
                    //fallthrough
                case ContactInformationType.contactInformationType_Phone:
                    //fallthrough
                case ContactInformationType.contactInformationType_ContactPhoneKeys:
                    return null;
                
                case ContactInformationType.contactInformationType_SipUris:
                    // SipUris and EndpointKeys return empty arrays of their element interface,
                    // unlike the array kinds listed above them, which return null.
                    return new IAddress[0];

                case ContactInformationType.contactInformationType_EndpointKeys:
                    return new IContactEndpoint[0];

                //
                // Booleans
                //
                case ContactInformationType.contactInformationType_IsUnifiedMessagingEnabled:
                    return false;

                //
                // Properties
                //
                case ContactInformationType.contactInformationType_CalendarStateRefreshTime:
                    //fallthrough
                case ContactInformationType.contactInformationType_CardDAV_URL:
                    //fallthrough
                case ContactInformationType.contactInformationType_OrganizationStructurePreview:
                    return null;

                //
                // Dictionary<string, string>
                //
                case ContactInformationType.contactInformationType_DelegatesMail:
                    //fallthrough
                case ContactInformationType.contactInformationType_DelegatesSDRURI:
                    //fallthrough
                case ContactInformationType.contactInformationType_DelegatesURI:
                    return null;
                
                //
                // Omitted values
                //
                case ContactInformationType.contactInformationType_InstantMessageUri:
                    return null;

                case ContactInformationType.contactInformationType_contactInformationType_DelegatesName:
                    return null;

                default:
                    logger.Trace($"Contact information cannot be returned {contactInformationType}.");
                    // Any unlisted kind ends here; the Trace entry records which one before
                    // NotImplementedException propagates out of GetContactInformation, and out of
                    // BatchGetContactInformation when called through it.
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Group moves, endpoint creation, organization lookups and GetMultipleContactInformation
        /// all throw LoggedNotImplementedException.
        /// </summary>
        public AsynchronousOperation MoveToGroup(Microsoft.Office.Uc.Group targetGroup, Microsoft.Office.Uc.Group sourceGroup,
            [IUnknownConstant] object contactCallback, object state)
        {
            throw new LoggedNotImplementedException(this);
        }

        public bool CanMoveToGroup(Microsoft.Office.Uc.Group targetGroup, Microsoft.Office.Uc.Group sourceGroup)
        {
            return false;
        }

        public ContactEndpoint CreateContactEndpoint(string telephoneUri)
        {
            throw new LoggedNotImplementedException(this);
        }

        public AsynchronousOperation GetOrganizationInformation(OrganizationStructureTypes orgInfoTypes,
            [IUnknownConstant] object contactCallback, object state)
        {
            throw new LoggedNotImplementedException(this);
        }

        public ContactInformationDictionary GetMultipleContactInformation(ContactInformationType[] contactInformationTypes)
        {
            throw new LoggedNotImplementedException(this);
        }
    }
}
