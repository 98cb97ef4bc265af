/*
 * Supplies the single ImProviderInfo used by ConfigurationManager, built once from fixed names
 * plus the assembly file name and type of Uc.OfficeIntegration.
 */
using System.IO;
using Configure;

namespace OfficeIntegrationServer.Configuration
{
    static class Defaults
    {
        public static ImProviderInfo ImProviderInfo { get; } =
            new ImProviderInfo("DesktopCommunicator", 
                    Path.GetFileName(typeof(Uc.OfficeIntegration).Assembly.Location),
                    typeof(Uc.OfficeIntegration),
                    "Desktop Communicator");
    }
}
