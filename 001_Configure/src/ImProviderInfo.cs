/*
 * Immutable description of an IM provider. ImProviderRegistrar uses ApplicationName as the
 * registry key name and the DefaultIMApp value, ExecutableName as ProcessName, Type.GUID as GUID
 * and DisplayName as FriendlyName. DisplayName may be left null, and the constructor validates
 * nothing.
 */
namespace Configure
{
    using System;

    public class ImProviderInfo
    {
        public ImProviderInfo(string applicationName
            , string executableName
            , Type type
            , string displayName = null)
        {
            ApplicationName = applicationName ;
            ExecutableName = executableName;
            Type = type;
            DisplayName = displayName;
        }

        public string ApplicationName { get; }

        public string ExecutableName { get; }

        public string DisplayName { get;  }

        public Type Type { get; }
    }
}
