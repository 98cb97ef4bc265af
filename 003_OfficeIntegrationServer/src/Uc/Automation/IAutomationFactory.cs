/*
 * Contract creating a Uc Automation instance; the full name is needed because plain Automation
 * here resolves to the enclosing namespace.
 */
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Automation
{
    public interface IAutomationFactory
    {
        Microsoft.Office.Uc.Automation Create();
    }
}
