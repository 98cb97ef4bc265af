/*
 * Represents one Office contact subscription backed by the communicator client. Contacts are
 * collected through the Add methods. Subscribe registers for communicator notifications and sends
 * the collected contact URIs, and Unsubscribe deregisters and sends an empty list. Each incoming
 * contact update is matched to the stored contacts by URI, and its presence is copied onto them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunicationContract;
using CommunicationContract.Model;
using Hosting.Internal.Utils;
using Microsoft.Office.Uc;
using NLog;
using OfficeIntegrationServer.Uc.Contact;
using OfficeIntegrationServer.Utils;

namespace OfficeIntegrationServer.Subscriptions
{
    [System.Runtime.InteropServices.ComVisible(true)]
    public class Subscription : ContactSubscription, ICommunicatorNotificationsListener
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        private readonly ContactManager contactManager;

        private readonly ICommunicatorClient communicator;

        /// <summary>
        /// Duplicates, as judged by ContactEqualityComparer, are kept once.
        /// </summary>
        private readonly HashSet<Contact> contacts = new HashSet<Contact>(new ContactEqualityComparer());

        public Subscription(ContactManager contactManager, ICommunicatorClient communicator)
        {
            this.contactManager = contactManager;
            this.communicator = communicator;
        }

        public ContactSubscriptionRefreshRate LastSubscribedRefreshRate { get; private set; }

        public ContactInformationType[] LastSubscribedContactInformation { get; private set; }

        /// <summary>
        /// Returns a fresh array, so callers and the presence loop work on a snapshot that later
        /// adds and removes do not affect.
        /// </summary>
        public Contact[] Contacts => contacts.ToArray();
            
        public void Subscribe(ContactSubscriptionRefreshRate subscriptionFreshness, ContactInformationType[] contactInformationTypes)
        {
            LastSubscribedRefreshRate = subscriptionFreshness;
            LastSubscribedContactInformation = contactInformationTypes;

            communicator.AddListener(this);

            // Only the contacts present now are sent; contacts added after this call reach the
            // communicator only on the next Subscribe.
            SendSubscription(GetContactEmails());
        }

        public void Unsubscribe()
        {
            logger.Trace("Subscription unsubscribe called.");

            communicator.RemoveListener(this);

            // An empty URI list is sent instead of the stored contacts, and the local contact set
            // itself is kept.
            SendSubscription(new string[0]);
        }

        public void AddContact(Contact contact)
        {
            var officeContact = contact as OfficeContact;

            // Contacts that are not an OfficeContact, or are not known, are ignored without
            // logging.
            if (officeContact != null && officeContact.IsKnownContact)
            {
                contacts.Add(contact);
            }
        }

        public void RemoveContact(Contact contact)
        {
            contacts.Remove(contact);
        }

        public void AddContactByUri(string contactUri)
        {
            logger.Trace($"Add contact by uri called for {contactUri}.");

            try
            {
                var contact = contactManager.GetContactByUri(contactUri);

                AddContact(contact);
            }
            catch (Exception e)
            {
                // A lookup failure is logged and the contact is skipped, so one bad URI does not
                // fail the caller.
                logger.Error(e, "Error getting contact by uri within subscription.");
            }
        }

        public void AddContacts(Contact[] contacts)
        {
            logger.Trace($"Add multiple contacts called for {string.Join(", ", contacts.Select(c => c.Uri))}.");

            foreach (var contact in contacts)
            {
                AddContact(contact);
            }
        }

        void ICommunicatorNotificationsListener.Consume(CommunicatorContact[] updatedContacts)
        {
            Guard.NotNull(updatedContacts, nameof(updatedContacts));

            // A lazy sequence, evaluated only by the log line below.
            var names = updatedContacts.Select(c => c.Email);

            logger.Trace($"Notification received for contacts {string.Join(", ", names)}.");

            foreach (var contact in updatedContacts)
            {
                SetContactPresence(contact);
            }
        }

        private void SetContactPresence(CommunicatorContact contact)
        {
            var officeContacts = Contacts.OfType<OfficeContact>()
                .Where(c => string.Equals(c.Uri, contact.Email, StringComparison.OrdinalIgnoreCase)).ToArray();

            var officePresence = contact.Presence.BuildOfficePresence();

            foreach (var officeContact in officeContacts)
            {
                officeContact.Presence = officePresence;
            }
        }

        private string[] GetContactEmails()
        {
            return Contacts.Select(c => c.Uri).ToArray();
        }

        private void SendSubscription(string[] contactEmails)
        {
            communicator.SubscribeOnContactUpdates(contactEmails);
        }
    }
}
