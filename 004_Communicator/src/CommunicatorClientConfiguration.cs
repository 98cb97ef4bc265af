/*
 * Settings for CommunicatorClient: where the communicator's publisher listens and its public key,
 * how the client retries binding its own publisher, and how long request tasks wait for a reply.
 */
using System;

namespace Communicator
{
    public class CommunicatorClientConfiguration
    {
        /// <summary>
        /// No default. It must be set before Connect, which reads it for the bind retries and the
        /// subscriber connection.
        /// </summary>
        public CommunicatorClientConnectionConfiguration Connection { get; set; }
        public CommunicatorClientTimeoutsConfiguration Timeouts { get; set; } = new CommunicatorClientTimeoutsConfiguration();
    }

    public class CommunicatorClientConnectionConfiguration
    {
        public int CommunicatorPort { get; set; }
        public string CommunicatorPublicKey { get; set; }
        public int ConnectAttempts { get; set; } = 10;
        /// <summary>
        /// Wait before the next bind attempt when the port is in use.
        /// </summary>
        public TimeSpan ConnectAttemptsInterval { get; set; } = TimeSpan.FromMilliseconds(500);
    }

    public class CommunicatorClientTimeoutsConfiguration
    {
        /// <summary>
        /// Also used as the timeout for Me requests.
        /// </summary>
        public TimeSpan GetContactTimeout { get; set; } = TimeSpan.FromSeconds(3);
        public TimeSpan HealthCheckTimeout { get; set; } = TimeSpan.FromSeconds(1);
    }
}
