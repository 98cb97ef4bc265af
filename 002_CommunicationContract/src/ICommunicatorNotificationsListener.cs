/*
 * Receives updated contacts, passed as an array on each call.
 */
using CommunicationContract.Model;

namespace CommunicationContract
{
    public interface ICommunicatorNotificationsListener
    {
        void Consume(CommunicatorContact[] updatedContacts);
    }
}
