/*
 * Thrown by VerifyInstallation when OfficeUtils.OutlookInstallations is empty; the caller supplies
 * the message.
 */
using System;

namespace OfficeIntegrationServer.IntegrationManager.Exceptions
{
    public class OfficeNotFoundException : Exception
    {
        public OfficeNotFoundException(string message) : base(message)
        { }
    }
}
