/*
 * Exception for an IM provider that is not registered; the message is built from the provider's
 * display and application names.
 */
namespace Configure.Exception
{
    using System;

    internal class ImProviderNotRegisteredException : Exception
    {
        public ImProviderNotRegisteredException(ImProviderInfo imProvider)
            : base($"Im provider {imProvider.DisplayName} ({imProvider.ApplicationName}) is not registered.")
        {
        }
    }
}
