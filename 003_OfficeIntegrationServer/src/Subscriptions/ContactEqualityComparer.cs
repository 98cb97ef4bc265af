using System;
using System.Collections.Generic;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Subscriptions
{
    /// <summary>
    /// Two contacts are the same when their uris match, ignoring case.
    /// </summary>
    internal class ContactEqualityComparer : IEqualityComparer<Contact>
    {
        public bool Equals(Contact x, Contact y) =>
            ReferenceEquals(x, y) || (x != null && y != null && string.Equals(x.Uri, y.Uri, StringComparison.OrdinalIgnoreCase));

        public int GetHashCode(Contact contact) => StringComparer.OrdinalIgnoreCase.GetHashCode(contact?.Uri ?? string.Empty);
    }
}
