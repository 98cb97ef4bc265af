using System.Collections.Generic;
using System.Linq;
using CommunicationContract.Model;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Maps communicator capabilities to Office contact capability flags.
    /// </summary>
    internal static class CapabilityExtensions
    {
        /// <summary>
        /// Enumerates capabilities once per Contains check, so a lazy sequence is evaluated up to
        /// five times. An empty sequence gives 0, and 0 makes OfficeContact treat the contact as
        /// unknown.
        /// </summary>
        public static ContactCapabilities ToOfficeContactCapabilities(this IEnumerable<Capability> capabilities)
        {
            ContactCapabilities officeContactCaps = 0;

            if (capabilities.Contains(Capability.Audio) && capabilities.Contains(Capability.Video))
            {
                // Plain assignment, not |=. It is safe only because this check runs first, while
                // the value is still 0.
                officeContactCaps = ContactCapabilities.contactCapabilities_AudioAndVideoCalls;
            }

            if (capabilities.Contains(Capability.Chat))
            {
                // Instant messaging also turns on desktop sharing, so the two always appear
                // together.
                officeContactCaps |= ContactCapabilities.contactCapabilities_InstantMessaging | ContactCapabilities.contactCapabilities_DesktopSharing;
            }

            if (capabilities.Contains(Capability.Audio))
            {
                // Audio calls come with EnterpriseVoIP, and video calls with PCtoPCVideoCalls.
                // BuildCapabilitiesDetails later requires both flags of each pair.
                officeContactCaps |= ContactCapabilities.contactCapabilities_AudioCalls | ContactCapabilities.contactCapabilities_EnterpriseVoIP;
            }

            if (capabilities.Contains(Capability.Video))
            {
                officeContactCaps |= ContactCapabilities.contactCapabilities_VideoCalls | ContactCapabilities.contactCapabilities_PCtoPCVideoCalls;
            }

            return officeContactCaps;
        }
    }
}
