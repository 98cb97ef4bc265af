/*
 * Pulls a phone number or email address out of automation call arguments and builds a readable
 * summary of them for logs. Each lookup tries the context pairs first, scanning only SipUri
 * entries, then falls back to the URI list. Each step catches and logs its own errors and returns
 * null, so a failure in one source just passes the lookup on to the next.
 */
using System;
using System.Linq;
using Microsoft.Office.Uc;
using NLog;
using OfficeIntegrationServer.Utils;

namespace OfficeIntegrationServer.Uc.Automation
{
    internal class AutomationContextHelper
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        public string BuildContextString(AutomationModalitySettings[] contextTypes, object[] contextData, string[] uris)
        {
            // A null URI list shows as an empty part instead of causing an error.
            var uriPart = uris == null? string.Empty:string.Join(", ", uris);

            // Paired output needs both arrays and equal lengths; for example, types [SipUri] with
            // data [x] give "Context: SipUri = x".
            if (contextTypes != null && contextData != null && contextTypes.Length == contextData.Length)
            {
                var parsed = Enumerable.Range(0, contextTypes.Length).Select(i => $"{contextTypes[i]} = {contextData[i]}");

                return $"Uris: {uriPart}, Context: {string.Join(", ", parsed)}";
            }

            // Otherwise, including when either array is null, each array is listed on its own,
            // with null data entries shown as empty text.
            var types = contextTypes?.Select(c => c.ToString()) ?? Enumerable.Empty<string>();
            var data = contextData?.Select(c => c?.ToString()) ?? Enumerable.Empty<string>();
            var t = string.Join(", ", types);
            var d = string.Join(", ", data);

            return $"Uris: {uriPart}, Context types: [{t}], Context data: [{d}]";
        }

        public string GetPhoneNumber(AutomationModalitySettings[] contextTypes, object[] contextData, string[] uris)
        {
            // A number found in the context wins; the URIs are consulted only when that lookup
            // returns null.
            return GetPhoneNumberFromContext(contextTypes, contextData) ?? GetPhoneNumberFromUris(uris);
        }

        public string GetEmail(AutomationModalitySettings[] contextTypes, object[] contextData, string[] uris)
        {
            return GetEmailFromContext(contextTypes, contextData) ?? GetEmailFromUris(uris);
        }

        private string GetPhoneNumberFromUris(string[] uris)
        {
            try
            {
                if (uris != null && uris.Length != 0)
                {
                    var phoneURI = uris.FirstOrDefault(uri => PhoneNumberUtils.IsPhoneNumber(uri));
                    if (phoneURI != null)
                    {
                        // The first URI that looks like a phone number is used, normalized; any
                        // later ones are ignored.
                        return PhoneNumberUtils.NormalizePhoneNumber(phoneURI);
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve phone number from uris.");
            }

            return null;
        }

        private string GetPhoneNumberFromContext(AutomationModalitySettings[] contextTypes, object[] contextData)
        {
            try
            {
                // A null contextTypes, or a contextData shorter than it, throws here. The catch
                // logs it and the method returns null, which sends the caller on to the URIs.
                for (var i = 0; i < contextTypes.Length; i++)
                {
                    if (contextTypes[i] == AutomationModalitySettings.SipUri)
                    {
                        var endpoint = contextData[i].ToString();

                        if (PhoneNumberUtils.IsPhoneNumber(endpoint))
                        {
                            // The first phone-like SipUri entry is returned normalized; entries
                            // that do not match are only traced.
                            return PhoneNumberUtils.NormalizePhoneNumber(endpoint);
                        }

                        logger.Trace($"Endpoint is not phone number {endpoint}.");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve phone number from context.");
            }

            return null;
        }

        private string GetEmailFromUris(string[] uris)
        {
            try
            {
                if (uris != null && uris.Length != 0)
                {
                    var emailURI = uris.FirstOrDefault(uri => EmailUtils.IsEmail(uri));
                    if (emailURI != null)
                    {
                        // Unlike phone numbers, emails are returned as found, with no
                        // normalization.
                        return emailURI;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve email from uris.");
            }

            return null;
        }

        private string GetEmailFromContext(AutomationModalitySettings[] contextTypes, object[] contextData)
        {
            try
            {
                for (var i = 0; i < contextTypes.Length; i++)
                {
                    // Only SipUri entries are inspected, as in the phone lookup, and the first one
                    // that passes IsEmail is returned.
                    if (contextTypes[i] == AutomationModalitySettings.SipUri)
                    {
                        var endpoint = contextData[i].ToString();

                        if (EmailUtils.IsEmail(endpoint))
                        {
                            return endpoint;
                        }

                        logger.Trace($"Endpoint is not email {endpoint}.");
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(e, "Failed to retrieve email from context.");
            }

            return null;
        }
    }
}
