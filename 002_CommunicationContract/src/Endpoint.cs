/*
 * Immutable pair of a port and a public key string, set only by the constructor.
 */
namespace CommunicationContract
{
    public class Endpoint
    {
        public Endpoint(int port, string publicKey)
        {
            Port = port;
            PublicKey = publicKey;
        }

        public int Port { get; }
        public string PublicKey { get; }
    }
}
