namespace OfficeIntegration.Common.Utils.Office
{
    using System.Collections.Generic;

    using Microsoft.Win32;

    /// <summary>
    /// Office facts read from the registry.
    /// </summary>
    public static class OfficeUtils
    {
        /// <summary>
        /// The folders of the Outlook installations that Office's setup recorded, one per Office
        /// version: HKLM\Software\Microsoft\Office\{version}\Outlook\InstallRoot, value Path.
        /// </summary>
        public static IEnumerable<string> OutlookInstallations
        {
            get
            {
                using (var office = Registry.LocalMachine.OpenSubKey(OfficeRegistryKeyPath))
                {
                    foreach (var version in office?.GetSubKeyNames() ?? new string[0])
                    {
                        using (var installRoot = office.OpenSubKey(version + @"\Outlook\InstallRoot"))
                        {
                            if (installRoot?.GetValue("Path") is string path)
                            {
                                yield return path;
                            }
                        }
                    }
                }
            }
        }

        #region Private fields

        private const string OfficeRegistryKeyPath = @"Software\Microsoft\Office";

        #endregion
    }
}
