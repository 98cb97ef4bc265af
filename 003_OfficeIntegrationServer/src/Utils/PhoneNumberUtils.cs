using System.Linq;
using System.Text.RegularExpressions;

namespace OfficeIntegrationServer.Utils
{
    /// <summary>
    /// Recognizes a phone number, bare or as a tel: uri, written with digits, spaces, dots, dashes,
    /// slashes and brackets and an optional leading plus.
    /// </summary>
    internal static class PhoneNumberUtils
    {
        private const int MinimumDigits = 3;
        private static readonly Regex PhonePattern = new Regex(@"^(tel:)?\+?[0-9 ().\-/]+$", RegexOptions.IgnoreCase);

        public static bool IsPhoneNumber(string value) =>
            value != null && PhonePattern.IsMatch(value) && value.Count(char.IsDigit) >= MinimumDigits;

        /// <summary>
        /// Keeps the digits and a leading plus, e.g. "tel:+1 (555) 010-2030" gives "+15550102030".
        /// </summary>
        public static string NormalizePhoneNumber(string value)
        {
            var number = Regex.Replace(value, "^tel:", string.Empty, RegexOptions.IgnoreCase).Trim();
            var digits = new string(number.Where(char.IsDigit).ToArray());
            return number.StartsWith("+") ? "+" + digits : digits;
        }
    }
}
