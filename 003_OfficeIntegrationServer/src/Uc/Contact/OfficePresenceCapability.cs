using System.Runtime.InteropServices;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Immutable capability handed to Office; all values are fixed by the constructor.
    /// </summary>
    [ComVisible(true)]
    public class OfficePresenceCapability : IPresenceCapability, PresenceCapability
    {
        /// <summary>
        /// Availability is passed through unchecked; larger values mean a more available endpoint.
        /// </summary>
        public OfficePresenceCapability(int availability, bool canCapture, bool canRender,
            PresenceCapabilityType type)
        {
            Availability = availability;
            CanCapture = canCapture;
            CanRender = canRender;
            Type = type;
        }

        /// Represents the availability value associated with this capability. The
        /// higher the number the higher the availability Ex: A human will likely have
        /// a higher availability value than a Bot.
        public int Availability { get; }

        public bool CanCapture { get; }

        public bool CanRender { get; }

        public PresenceCapabilityType Type { get; }
    }
}
