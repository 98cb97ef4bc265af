/*
 * Thrown by VerifyInstallation when the installation state's InstallationOk check fails, always
 * with the same message.
 */
using System;

namespace OfficeIntegrationServer.IntegrationManager.Exceptions
{
    public class OfficeIntegrationNotInstalledException : Exception
    {
        public OfficeIntegrationNotInstalledException() : base("Office Integration was not installed.")
        { }
    }
}
