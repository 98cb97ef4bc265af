/*
 * Receives notifications from the communicator's PUB socket on a background loop and passes each
 * one, deserialized to a CommunicatorNotification subtype, to every registered listener on that
 * loop thread. Connect stores the port and keys and starts the loop once. The loop itself creates
 * the ZeroMQ context and CURVE client socket, so both live and are disposed on that thread. A 100
 * ms receive timeout lets the loop notice cancellation from Dispose, which does not wait for it to
 * stop. Bad messages and listener exceptions are logged, and the loop carries on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Communicator.Deserialization;
using Communicator.Model.Notifications;
using Newtonsoft.Json;
using NLog;
using ZeroMQ;

namespace Communicator.Subscriber
{
    internal class Subscriber : ISubscriber
    {
        private readonly List<ISubscriberNotificationListener> listeners = new List<ISubscriberNotificationListener>();
        private readonly object syncObject = new object();
        private readonly CancellationTokenSource cancellationSource = new CancellationTokenSource();
        /// <summary>
        /// Bounds how long a receive blocks, so an idle loop notices cancellation within about 100
        /// ms.
        /// </summary>
        private readonly TimeSpan receiveTimeout = TimeSpan.FromMilliseconds(100);
        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
            Converters = new List<JsonConverter>
            {
                new NotificationCreationConverter()
            }
        };
        private Task receiveMessageTask;
        private bool disposed = false;
        private CancellationToken cancellationToken;
        private int port;
        private byte[] serverKey;
        private byte[] publicKey;
        private byte[] secretKey;


        public void Connect(int port, byte[] serverKey, byte[] publicKey, byte[] secretKey)
        {
            CheckForDisposed();
            lock (syncObject)
            {
                // Only the first call stores the parameters and starts the loop. Later calls are
                // ignored.
                if (receiveMessageTask is null)
                {
                    this.port = port;
                    this.serverKey = serverKey;
                    this.publicKey = publicKey;
                    this.secretKey = secretKey;
                    cancellationToken = cancellationSource.Token;
                    receiveMessageTask = Task.Factory.StartNew(ReceiveMessageLoop, cancellationToken);
                    logger.Info("Subscribed on messages.");
                }
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                cancellationSource.Cancel();
                // Does not wait: the loop exits after its next message or timeout, and the token
                // source is disposed once it has.
                receiveMessageTask?.ContinueWith(_ => { cancellationSource.Dispose(); });
            }
        }

        /// <summary>
        /// Locked, and the loop notifies a copy, so a listener can be added during a notification.
        /// </summary>
        public void AddListener(ISubscriberNotificationListener listener)
        {
            CheckForDisposed();
            lock (syncObject)
            {
                listeners.Add(listener);
            }
        }

        private void CheckForDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        private void ReceiveMessageLoop()
        {
            using (var context = new ZContext())
            using (var socket = CreateSocket(context))
            {
                while (true)
                {
                    var message = new ZMessage();
                    var receivedMessage = socket.ReceiveMessage(ref message, ZSocketFlags.None, out var error);

                    if (receivedMessage)
                    {
                        // Only the first frame is read; a notification is expected to arrive as
                        // one JSON frame.
                        var notificationString = message.PopString();
                        logger.Trace($"Communicator notification received {notificationString}.");
                        
                        try
                        {
                            // The custom converter chooses the concrete notification type. A parse
                            // failure lands in the catch, and only this one message is lost.
                            var notification = JsonConvert.DeserializeObject<CommunicatorNotification>(
                                notificationString,
                                Settings
                            );

                            NotifyListeners(notification);
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, $"Error processing notification {notificationString}.");
                        }
                    }
                    else
                    {
                        // EAGAIN means the receive timeout passed with no message, which is the
                        // normal idle case and is not logged.
                        if (error != ZError.EAGAIN)
                        {
                            logger.Warn($"Error reading from subscriber socket {error}");
                        }
                    }

                    // Checked after every message or timeout. Throwing ends the loop, and the
                    // using blocks dispose the socket and context.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }
        }

        private ZSocket CreateSocket(ZContext context)
        {
            var socket = new ZSocket(context, ZSocketType.SUB);
            socket.ReceiveTimeout = receiveTimeout;
            socket.CurvePublicKey = publicKey;
            socket.CurveSecretKey = secretKey;
            socket.CurveServerKey = serverKey;
            // A failed connect is only logged and the socket is still returned. ZeroMQ connects
            // asynchronously and reconnects by itself, so a communicator that starts later can
            // still be reached.
            socket.Connect($"tcp://127.0.0.1:{port}", out var connectError);
            if (!(connectError is null))
            {
                logger.Info($"Connection to Communicator failed with {connectError.Text}. Communicator might not be running yet.");
            }

            // Empty prefix filter, so every published message is received.
            socket.SubscribeAll();

            return socket;
        }

        private void NotifyListeners(CommunicatorNotification notification)
        {
            // Times the whole fan-out to all listeners, which run one after another on this
            // thread.
            var stopwatch = Stopwatch.StartNew();
            ISubscriberNotificationListener[] listenersCopy;
            lock (syncObject)
            {
                listenersCopy = listeners.ToArray();
            }

            foreach (var listener in listenersCopy)
            {
                try
                {
                    listener.Consume(notification);
                }
                catch(Exception ex)
                {
                    logger.Error(ex, $"Listener {listener} failed to consume.");
                }

            }
            logger.Trace($"Notification processed for {stopwatch.Elapsed}.");
        }
    }
}
