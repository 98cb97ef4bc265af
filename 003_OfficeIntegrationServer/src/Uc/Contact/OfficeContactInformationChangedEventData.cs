/*
 * Carries the array of changed information kinds that OfficeContact passes when it raises
 * OnContactInformationChanged.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    /// Represents the information changed for an OfficeContact.
    /// </summary>
    [ComVisible(true)]
    public class OfficeContactInformationChangedEventData : ContactInformationChangedEventData, IContactInformationChangedEventData
    {
        public OfficeContactInformationChangedEventData(ContactInformationType[] changedContactInformation)
        {
            // Keeps the caller's array reference as given.
            ChangedContactInformation = changedContactInformation;
        }

        public ContactInformationType[] ChangedContactInformation { get; }
    }
}
