/*
 * Contract creating a Uc Client; the full name is needed because plain Client here resolves to the
 * enclosing namespace.
 */
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Client
{
    public interface IClientFactory
    {
        Microsoft.Office.Uc.Client CreateClient();
    }
}
