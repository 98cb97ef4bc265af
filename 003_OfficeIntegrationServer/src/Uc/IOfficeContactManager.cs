/*
 * Extends the Uc ContactManager with Me, which returns an OfficeContact.
 */
using Microsoft.Office.Uc;
using OfficeIntegrationServer.Uc.Contact;

namespace OfficeIntegrationServer.Uc
{
    public interface IOfficeContactManager : ContactManager
    {
        OfficeContact Me();
    }
}
