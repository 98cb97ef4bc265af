/*
 * Contract for a communicator client that exposes its endpoint, registers and removes two kinds of
 * listeners, connects, looks up the own and other contacts, subscribes to contact and
 * configuration updates, and starts phone calls, chats, video calls or contact calls. The two
 * AddListener/RemoveListener overloads are told apart by listener type: one takes contact-update
 * listeners, the other takes connection and configuration listeners.
 */
namespace CommunicationContract
{
    using Model;
    using System;
    using System.Threading.Tasks;

    public interface ICommunicatorClient : IDisposable
    {
        Endpoint Endpoint { get; }
        void AddListener(ICommunicatorNotificationsListener listener);
        void RemoveListener(ICommunicatorNotificationsListener listener);
        void AddListener(ICommunicatorServiceNotificationsListener listener);
        void RemoveListener(ICommunicatorServiceNotificationsListener listener);
        void Connect();
        Task<CommunicatorContact> Me();
        /// <summary>
        /// Fails with ContactNotFoundException when the communicator knows no contact with this uri.
        /// </summary>
        Task<CommunicatorContact> GetContact(string uri);
        void SubscribeOnContactUpdates(string[] emails);
        void CallPhoneNumber(string phoneNumber);
        void Chat(string contactEmail);
        void VideoCall(string contactEmail);
        void CallContact(string contactEmail);
        Task<bool> IsCommunicatorConnected();
        void SubscribeOnCommunicatorConfiguration();
    }
}
