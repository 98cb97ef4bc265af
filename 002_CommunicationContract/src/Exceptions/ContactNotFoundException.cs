/*
 * Exception for an unknown contact uri; it keeps the uri and puts it in the message.
 */
using System;

namespace CommunicationContract.Exceptions
{
    public class ContactNotFoundException : Exception
    {
        public ContactNotFoundException(string contactUri) : base("Contact " + contactUri + " not found.")
        {
            Uri = contactUri;
        }

        public string Uri { get; }
    }
}
