using System.Text.RegularExpressions;

namespace OfficeIntegrationServer.Utils
{
    /// <summary>
    /// Recognizes a plain e-mail address such as name@example.com; a uri with a scheme is not one.
    /// </summary>
    internal static class EmailUtils
    {
        private static readonly Regex EmailPattern = new Regex(@"^[^@\s:;,<>]+@[^@\s:;,<>]+\.[^@\s:;,<>.]+$");

        public static bool IsEmail(string value) => value != null && EmailPattern.IsMatch(value);
    }
}
