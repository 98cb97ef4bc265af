/*
 * Holds a contact's availability, free-text activity and attribution. The Attribution setter
 * raises AttributionChanged only when the value actually changes. The Availability setter updates
 * WhenChangedAvailability to the current local time only when the value actually changes.
 */
using System;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Contact
{
    internal class OfficeContactPresence
    {
        private ContactAvailability availability;
        private string attribution;

        /// <summary>
        ///     Creates a default presence with default information.
        /// </summary>
        public OfficeContactPresence()
        {
            // Activity and Attribution stay null here. WhenChangedAvailability already holds the
            // construction time from its initializer.
            availability = ContactAvailability.ucAvailabilityNone;
        }

        /// <summary>
        ///     Creates a custom presence with some parameters.
        /// </summary>
        /// <param name="availability">Status.</param>
        /// <param name="activityId">Free text.</param>
        public OfficeContactPresence(ContactAvailability availability, string activityId)
        {
            this.availability = availability;
            Activity = activityId;
        }

        public event EventHandler AttributionChanged;

        public string Attribution
        {
            get => attribution;
            set
            {
                // Strings compare by value, so setting equal text, or null over null, raises no
                // event.
                if (attribution != value)
                {
                    attribution = value;
                    AttributionChanged?.Invoke(this, new EventArgs());
                }
            }
        }

        public ContactAvailability Availability
        {
            get => availability;
            set
            {
                // Assigning the current availability again leaves the timestamp unchanged.
                if (Availability != value)
                {
                    availability = value;
                    WhenChangedAvailability = DateTime.Now;
                }
            }
        }

        public string Activity { get; set; }

        /// <summary>
        /// Property initializers run before either constructor body. The custom constructor writes
        /// the availability field directly, bypassing the setter, so the timestamp starts at
        /// construction time in both cases.
        /// </summary>
        public DateTime WhenChangedAvailability { get; private set; } = DateTime.Now;
    }
}
