/*
 * Queues JSON-serialized commands and sends them from one background loop over a CURVE-secured
 * ZeroMQ PUB socket bound on loopback. SendCommand may be called from any thread and before Start:
 * commands wait in a concurrent queue, and a manual-reset event wakes the loop. Start binds the
 * socket and starts the loop once, while a failed bind leaves the publisher unstarted so that
 * Start can be retried. Dispose cancels the loop, waits for it to end, and then releases the
 * socket and context.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Communicator.Model.Commands;
using Communicator.Publisher.Exceptions;
using Newtonsoft.Json;
using NLog;
using ZeroMQ;

namespace Communicator.Publisher
{
    internal class Publisher : IPublisher
    {
        public Publisher()
        {
        }

        /// <summary>
        /// Commands as camelCase JSON strings, drained in FIFO order by the loop.
        /// </summary>
        private readonly ConcurrentQueue<string> commandQueue = new ConcurrentQueue<string>();
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        };
        private readonly CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private readonly ManualResetEvent queueNotEmptyEvent = new ManualResetEvent(false);
        private readonly object syncObject = new object();
        private Task publishMessageTask;
        private bool disposed = false;

        private ZSocket socket;
        private ZContext context = new ZContext();

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                cancellationTokenSource.Cancel();
                // The loop may still be sending: the socket is disposed only after it has ended.
                publishMessageTask?.ContinueWith(_ =>
                {
                    cancellationTokenSource.Dispose();
                    queueNotEmptyEvent.Dispose();
                }).Wait();
                socket?.Dispose();
                context.Dispose();
            }
        }

        public void SendCommand(CommunicatorCommand command)
        {
            CheckForDisposed();
            var commandString = JsonConvert.SerializeObject(command, Settings);
            commandQueue.Enqueue(commandString);
            logger.Debug($"Communicator command {commandString} enqueued.");
            // Manual-reset, so a signal set while the loop is busy or before Start stays set until
            // the loop resets it.
            queueNotEmptyEvent.Set();
        }

        public void Start(int port, byte[] publicKey, byte[] secretKey)
        {
            CheckForDisposed();
            lock (syncObject)
            {
                // Only the first successful Start creates the socket and loop. Later calls do
                // nothing, even with another port. If CreateSocket throws, the task stays null and
                // the next call tries the bind again.
                if (publishMessageTask is null)
                {
                    CreateSocket(port, publicKey, secretKey);

                    publishMessageTask = Task.Factory.StartNew(PublishMessageLoop, cancellationTokenSource.Token);
                    logger.Info("Started publishing messages.");
                }
            }
        }

        private void PublishMessageLoop()
        {
            while (true)
            {
                // Wakes on new commands or on cancellation. Cancellation throws below and ends the
                // loop, which leaves the task canceled.
                WaitHandle.WaitAny(new WaitHandle[] { queueNotEmptyEvent, cancellationTokenSource.Token.WaitHandle });
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                // Reset before draining, so a command enqueued during the drain sets the event
                // again and the next wait returns at once.
                queueNotEmptyEvent.Reset();

                while (commandQueue.TryDequeue(out var command))
                {
                    // Each command goes out as one frame. A PUB socket drops frames while no
                    // subscriber is connected.
                    socket.SendFrame(new ZFrame(command));
                    logger.Debug($"Command {command} send.");
                }
            }
        }

        private void CreateSocket(int port, byte[] publicKey, byte[] secretKey)
        {
            var endpoint = $"tcp://127.0.0.1:{port}";
            var newSocket = new ZSocket(context, ZSocketType.PUB);
            newSocket.CurvePublicKey = publicKey;
            newSocket.CurveSecretKey = secretKey;
            // Acts as CURVE server with the client's own key pair, so a peer needs the public key
            // from Endpoint to connect.
            newSocket.CurveServer = true;
            // The bind error is returned through the out parameter rather than thrown.
            newSocket.Bind(endpoint, out var error);
            if (!(error is null))
            {
                logger.Error($"Error {error.Name} during binding endpoint {endpoint} with message {error.Text}");
                newSocket.Dispose();
                throw new PublisherConnectionException(error);
            }

            socket = newSocket;
        }

        private void CheckForDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }
    }
}
