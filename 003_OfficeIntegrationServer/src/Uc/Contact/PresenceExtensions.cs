/*
 * Maps a communicator presence to the availability and activity pair that Office shows for a
 * contact. BuildOfficePresence parses the presence's status text into a FreeBusyStatus and looks
 * it up in OfficePresences; Pair only keeps the table entries short.
 */
using System;
using System.Collections.Generic;
using CommunicationContract.Model;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Translates the communicator's presence into the availability and activity Office shows.
    /// </summary>
    internal static class PresenceExtensions
    {
        /// <summary>
        /// Several communicator statuses share one Office pair. Online, Chat and Agent_Available
        /// all show as free, and OutSick and Vacationing both show as away and out of office. A
        /// status missing from this table gets the default presence.
        /// </summary>
        private static readonly Dictionary<FreeBusyStatus, KeyValuePair<ContactAvailability, string>> OfficePresences =
            new Dictionary<FreeBusyStatus, KeyValuePair<ContactAvailability, string>>
            {
                { FreeBusyStatus.Online, Pair(ContactAvailability.ucAvailabilityFree, ContactActivityId.Free) },
                { FreeBusyStatus.Chat, Pair(ContactAvailability.ucAvailabilityFree, ContactActivityId.Free) },
                { FreeBusyStatus.Agent_Available, Pair(ContactAvailability.ucAvailabilityFree, ContactActivityId.Free) },
                { FreeBusyStatus.Busy, Pair(ContactAvailability.ucAvailabilityBusy, ContactActivityId.Busy) },
                { FreeBusyStatus.Agent_Busy, Pair(ContactAvailability.ucAvailabilityBusy, ContactActivityId.Busy) },
                { FreeBusyStatus.OnPhone, Pair(ContactAvailability.ucAvailabilityBusy, ContactActivityId.InACall) },
                { FreeBusyStatus.Agent_Oncall, Pair(ContactAvailability.ucAvailabilityBusy, ContactActivityId.InACall) },
                { FreeBusyStatus.InMeeting, Pair(ContactAvailability.ucAvailabilityBusy, ContactActivityId.InAMeeting) },
                { FreeBusyStatus.ScreenSharing, Pair(ContactAvailability.ucAvailabilityBusy, ContactActivityId.Presenting) },
                { FreeBusyStatus.Dnd, Pair(ContactAvailability.ucAvailabilityDoNotDisturb, ContactActivityId.DoNotDisturb) },
                { FreeBusyStatus.OnBreak, Pair(ContactAvailability.ucAvailabilityTemporarilyAway, ContactActivityId.BeRightBack) },
                { FreeBusyStatus.Away, Pair(ContactAvailability.ucAvailabilityAway, ContactActivityId.Away) },
                { FreeBusyStatus.NotAvailable, Pair(ContactAvailability.ucAvailabilityAway, ContactActivityId.Inactive) },
                { FreeBusyStatus.OutSick, Pair(ContactAvailability.ucAvailabilityAway, ContactActivityId.OutOfOffice) },
                { FreeBusyStatus.Vacationing, Pair(ContactAvailability.ucAvailabilityAway, ContactActivityId.OutOfOffice) },
                { FreeBusyStatus.OffWork, Pair(ContactAvailability.ucAvailabilityAway, ContactActivityId.OffWork) },
                { FreeBusyStatus.Offline, Pair(ContactAvailability.ucAvailabilityOffline, ContactActivityId.Offline) },
            };

        /// <summary>
        /// A missing, unknown or unreadable status gives the default presence (no availability).
        /// </summary>
        public static OfficeContactPresence BuildOfficePresence(this Presence presence)
        {
            // A null presence gives null status text, which TryParse rejects. Parsing ignores
            // case, so busy and BUSY both become Busy. Numeric text also parses, but yields a
            // presence only if it equals a value listed in the table.
            if (Enum.TryParse(presence?.Status, true, out FreeBusyStatus status) && OfficePresences.TryGetValue(status, out var officePresence))
            {
                return new OfficeContactPresence(officePresence.Key, officePresence.Value);
            }

            // Unmatched statuses come here instead of throwing, so a status added on the
            // communicator side still produces a presence.
            return new OfficeContactPresence();
        }

        /// <summary>
        /// Builds one table value with the availability as Key and the activity id as Value, which
        /// BuildOfficePresence passes to OfficeContactPresence in that order.
        /// </summary>
        private static KeyValuePair<ContactAvailability, string> Pair(ContactAvailability availability, string activityId) =>
            new KeyValuePair<ContactAvailability, string>(availability, activityId);
    }
}
