/*
 * Contract creating a Uc Subscription for a given ContactManager.
 */
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Subscriptions
{
    public interface ISubscriptionFactory
    {
        Subscription Create(ContactManager contactManager);
    }
}
