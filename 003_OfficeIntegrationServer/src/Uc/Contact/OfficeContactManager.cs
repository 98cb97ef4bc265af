/*
 * Serves Office's contact lookups over COM by resolving contacts from ICommunicatorClient and
 * wrapping them as OfficeContact objects. GetContactByUri accepts only email-shaped URIs. It
 * blocks on the communicator task, builds a contact with mapped capabilities, and caches the
 * result per URI without regard to case. Me builds the user's own contact the same way but
 * bypasses the cache. Lookup reuses GetContactByUri, turns the result into an already-completed
 * operation, and notifies the COM callback only while officeState reports Office as up. A failed
 * notification is published on the message bus as OfficeNotificationFailedMessage rather than
 * thrown.
 */
using System;
using System.Runtime.InteropServices;
using CommunicationContract;
using CommunicationContract.Exceptions;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.StateMonitoring.Office;
using OfficeIntegrationServer.StateMonitoring.Office.Messages;
using OfficeIntegrationServer.Subscriptions;
using OfficeIntegrationServer.Uc.Cache;
using OfficeIntegrationServer.Uc.Operations;
using OfficeIntegrationServer.Utils;
using CommunicatorContact = CommunicationContract.Model.CommunicatorContact;
using ContactSubscription = Microsoft.Office.Uc.ContactSubscription;
using SearchProviderStatusType = Microsoft.Office.Uc.SearchProviderStatusType;
using _IContactsAndGroupsCallback = Microsoft.Office.Uc._IContactsAndGroupsCallback;
using _IContactManagerEvents_OnGroupAddedEventHandler =
    Microsoft.Office.Uc._IContactManagerEvents_OnGroupAddedEventHandler;
using _IContactManagerEvents_OnGroupRemovedEventHandler =
    Microsoft.Office.Uc._IContactManagerEvents_OnGroupRemovedEventHandler;
using _IContactManagerEvents_OnSearchProviderStateChangedEventHandler =
    Microsoft.Office.Uc._IContactManagerEvents_OnSearchProviderStateChangedEventHandler;

namespace OfficeIntegrationServer.Uc.Contact
{
    /// <summary>
    ///     Contact management.
    ///     Includes contact creation and search providing.
    /// </summary>
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(Microsoft.Office.Uc._IContactManagerEvents))]
    public class OfficeContactManager : IOfficeContactManager, Microsoft.Office.Uc.ContactManager
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly ICommunicatorClient communicatorClient;
        /// <summary>
        /// Injected, so other components may share it. Entries are never removed here. A fallback
        /// contact cached after a failed retrieval keeps being served for that URI, and the
        /// communicator is not queried again for it.
        /// </summary>
        private readonly OfficeObjectsCache<OfficeContact> contactCache;
        private readonly MessageBus messageBus;
        private readonly IOfficeState officeState;

        private readonly ISubscriptionFactory subscriptionFactory;

        /// <summary>
        ///     Constructor changed for di support.
        /// </summary>
        /// <param name="subscriptionFactory"></param>
        /// <param name="communicatorClient"></param>
        /// <param name="contactCache"></param>
        /// <param name="messageBus"></param>
        /// <param name="officeState"></param>
        public OfficeContactManager(ISubscriptionFactory subscriptionFactory, ICommunicatorClient communicatorClient,
            OfficeObjectsCache<OfficeContact> contactCache, MessageBus messageBus, IOfficeState officeState)
        {
            this.subscriptionFactory = subscriptionFactory;
            this.communicatorClient = communicatorClient;
            this.contactCache = contactCache;
            this.messageBus = messageBus;
            this.officeState = officeState;
        }

        public event _IContactManagerEvents_OnGroupAddedEventHandler OnGroupAdded;
        public event _IContactManagerEvents_OnGroupRemovedEventHandler OnGroupRemoved;
        public event _IContactManagerEvents_OnSearchProviderStateChangedEventHandler OnSearchProviderStateChanged;

        public Microsoft.Office.Uc.GroupCollection Groups => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.Contact GetContactByUri(string contactUri)
        {
            // Any URI for which EmailUtils.IsEmail is false yields null without contacting the
            // communicator or touching the cache. Otherwise the first request for a URI, in any
            // letter case, runs GetContactByUriInternal, and later requests get the cached
            // contact.
            if (EmailUtils.IsEmail(contactUri))
                return contactCache.GetOrAdd(contactUri, GetContactByUriInternal);
            else
                return null;
        }

        /// <summary>
        ///     Creates own contact based upon current user id
        /// </summary>
        public OfficeContact Me()
        {
            // Blocks the calling thread until the communicator answers. GetResult rethrows the
            // task's own exception, which SelfFactory wraps in CantGetMeException. The result is
            // not put into contactCache.
            var contact = communicatorClient.Me().GetAwaiter().GetResult();
            return BuildContact(contact);
        }

        public Microsoft.Office.Uc.AsynchronousOperation Lookup(string lookupString,
            object contactsAndGroupsCallback = null, object state = null)
        {
            logger.Trace($"Looking up for contact with {lookupString} and state {state}.");
            var callback = contactsAndGroupsCallback as _IContactsAndGroupsCallback;
            // The cast holds because GetContactByUri returns either a cached OfficeContact or
            // null.
            var contact = (OfficeContact) GetContactByUri(lookupString);
            // Both a null contact (non-email URI) and a contact whose IsKnownContact is false
            // produce a Failed operation.
            var isKnownContact = contact?.IsKnownContact ?? false;
            var operation =
                new CompletedAsyncOperation(isKnownContact
                    ? OperationStatusCode.Succeeded
                    : OperationStatusCode.Failed);
            logger.Trace($"Contact {lookupString} {(isKnownContact ? "found" : "not found")}.");
            // The callback runs synchronously, before the operation is returned. If the argument
            // was not an _IContactsAndGroupsCallback, the 'as' cast left it null and nothing is
            // called.
            InvokeOnLookupCallback(callback, operation);
            return operation;
        }

        public Microsoft.Office.Uc.ContactSubscription CreateSubscription()
        {
            // Passes this manager to the factory, so each subscription is tied to this instance.
            return subscriptionFactory.Create(this);
        }

        public Microsoft.Office.Uc.AsynchronousOperation Search(string searchString,
            Microsoft.Office.Uc.SearchProviders providers = (Microsoft.Office.Uc.SearchProviders)0,
            Microsoft.Office.Uc.SearchFields searchFields = (Microsoft.Office.Uc.SearchFields)(-1),
            Microsoft.Office.Uc.SearchOptions searchOptions = (Microsoft.Office.Uc.SearchOptions)0, uint maxResults = 30,
            object contactsAndGroupsCallback = null, object state = null) =>
            throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation RemoveContactFromAllGroups(
            Microsoft.Office.Uc.Contact contact, object contactsAndGroupsCallback = null, object state = null) =>
            throw new LoggedNotImplementedException();

        public string GetSearchProviderID(Microsoft.Office.Uc.SearchProviders provider) =>
            throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation AddCustomGroup(string customGroupName,
            object contactsAndGroupsCallback = null, object state = null) => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation AddDistributionGroup(
            Microsoft.Office.Uc.DistributionGroup distributionGroup, object contactsAndGroupsCallback = null,
            object state = null) => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.AsynchronousOperation RemoveGroup(Microsoft.Office.Uc.Group group,
            object contactsAndGroupsCallback = null, object state = null) => throw new LoggedNotImplementedException();

        public void SuspendSubscriptions() => throw new LoggedNotImplementedException();

        public void ResumeSubscriptions() => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.SearchFields GetSearchFields() => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.SearchProviderStatusType GetSearchProviderStatus(
            Microsoft.Office.Uc.SearchProviders provider) => throw new LoggedNotImplementedException();

        public string GetExpertSearchQueryString(string searchString) => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.Contact GetSelfContact() => throw new LoggedNotImplementedException();

        public Microsoft.Office.Uc.Contact GetContactByTel(string telUri) => throw new LoggedNotImplementedException();

        private OfficeContact BuildContact(CommunicatorContact contact)
        {
            // The contact's URI comes from the communicator's Email field, not from the URI that
            // was looked up. The cache key stays the requested URI, so the two may differ, for
            // example in letter case.
            var officeContact = BuildContact(contact.Email);
            officeContact.Capabilities = contact.Capabilities.ToOfficeContactCapabilities();
            return officeContact;
        }

        /// <summary>
        /// Creates a contact with no capabilities assigned. GetContactByUriInternal uses this
        /// overload directly as its fallback when retrieval fails.
        /// </summary>
        private OfficeContact BuildContact(string uri) =>
            new OfficeContact(uri, this, officeState, messageBus);

        private void InvokeOnLookupCallback(_IContactsAndGroupsCallback callback,
            Microsoft.Office.Uc.AsynchronousOperation operation)
        {
            // When Office is not up, the callback is skipped entirely and no failure message is
            // published.
            if (officeState.OfficeUp)
                try
                {
                    callback?.OnLookup(this, null, operation);
                }
                catch (Exception e)
                {
                    logger.Warn(e, "Failed to notify contact lookup ended.");
                    // The exception is swallowed here so that Lookup still returns its operation.
                    // Other components learn of the failure through the message bus.
                    messageBus.Publish(new OfficeNotificationFailedMessage());
                }
        }

        private OfficeContact GetContactByUriInternal(string contactUri)
        {
            logger.Trace($"Building contact for uri {contactUri}.");
            try
            {
                // Blocks on the communicator in the same way as Me. This runs inside the cache's
                // value factory, so it happens only on a cache miss.
                var communicatorContact = communicatorClient.GetContact(contactUri).GetAwaiter().GetResult();
                var contact = BuildContact(communicatorContact);
                return contact;
            }
            catch (ContactNotFoundException e)
            {
                // A contact the communicator reports as missing is expected, so it is logged at
                // Debug level. Any other exception is logged at Error level. Both cases fall
                // through to the fallback below.
                logger.Debug($"Contact not found {e.Uri}.");
            }
            catch (Exception e)
            {
                logger.Error(e, "Unknown error on contact retrieval.");
            }

            // The fallback has the requested URI and no capabilities. GetOrAdd caches it like a
            // real result, so the same URI later gives this contact again.
            return BuildContact(contactUri);
        }
    }
}
