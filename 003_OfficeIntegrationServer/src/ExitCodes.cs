/*
 * Constant process exit codes: 0 is success, and each other value marks one failure kind named by
 * its field.
 */
namespace OfficeIntegrationServer
{
    using System.Diagnostics.CodeAnalysis;

    // ReSharper disable InconsistentNaming

    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotContainUnderscore", Justification = "Field names will match the corresponding error code.")]
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Field names will match the corresponding error code.")]
    internal static class ExitCodes
    {
        /// <summary>
        /// Being const, these values are copied into calling code at compile time, so changing one
        /// requires rebuilding its users.
        /// </summary>
        public const int Success = 0;

        public const int UnknownError = 1;

        public const int UserCancelled = 1602;

        public const int InvalidArgument = 10022;

        public const int CommunicatorDown = 10052;

        public const int OfficeNotInstalled = 14003;
    }
}
