/*
 * Client side of a local ZeroMQ link to a communicator process. Commands go out through an
 * IPublisher bound on loopback, and notifications come back through a Subscriber that calls
 * Consume on its receive thread. Connect must run first: it creates the CURVE key pair that both
 * sockets use, binds the publisher, then connects the subscriber. Me, GetContact and
 * IsCommunicatorConnected return tasks from TaskCompletionSource objects kept in fields or a
 * dictionary. Consume completes them from matching notifications, while a background wait faults
 * them (or sets false) and replaces the subscriber when no reply arrives in time. Other
 * notifications fan out to registered listeners, each call wrapped in its own try/catch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunicationContract;
using CommunicationContract.Exceptions;
using CommunicationContract.Model;
using Communicator.Exceptions;
using Communicator.Model.Commands;
using Communicator.Model.Notifications;
using Communicator.Publisher;
using Communicator.Publisher.Exceptions;
using Communicator.Subscriber;
using Hosting.Internal.Utils;
using NLog;
using ZeroMQ;

namespace Communicator
{
    internal class CommunicatorClient : ICommunicatorClient, ISubscriberNotificationListener
    {
        public CommunicatorClient(IPublisher publisher, CommunicatorClientConfiguration configuration)
        {
            this.publisher = publisher;
            this.configuration = configuration;
        }

        /// <summary>
        /// Set only after the publisher binds, and holds the bound port together with the public
        /// key text.
        /// </summary>
        public Endpoint Endpoint { get; private set; }

        public void AddListener(ICommunicatorNotificationsListener listener)
        {
            Guard.NotNull(listener, nameof(listener));
            lock (listeners)
            {
                // A HashSet, so registering the same listener twice keeps a single entry, and one
                // Remove drops it.
                listeners.Add(listener);
            }
        }

        public void RemoveListener(ICommunicatorNotificationsListener listener)
        {
            Guard.NotNull(listener, nameof(listener));
            lock (listeners)
            {
                listeners.Remove(listener);
            }
        }

        public void AddListener(ICommunicatorServiceNotificationsListener listener)
        {
            Guard.NotNull(listener, nameof(listener));
            lock (serviceNotificationsListeners)
            {
                serviceNotificationsListeners.Add(listener);
            }
        }

        public void RemoveListener(ICommunicatorServiceNotificationsListener listener)
        {
            Guard.NotNull(listener, nameof(listener));
            lock (serviceNotificationsListeners)
            {
                serviceNotificationsListeners.Remove(listener);
            }
        }

        public void Connect()
        {
            // Keys come first because both the publisher bind and the subscriber connect read
            // them.
            GenerateKeys();
            ConnectPublisher();
            ConnectSubscriber();
        }

        public Task<CommunicatorContact> Me()
        {
            CheckForDisposed();
            // Single-flight: every caller while a request is pending shares one task. Only the
            // thread whose compare-and-swap installs its candidate sends MeCommand and starts the
            // timer. A losing thread rereads the field and returns the winner's task, or loops
            // again if a reply or timeout already cleared the slot in between.
            var meTaskAtStartMoment = meTask;
            while (meTaskAtStartMoment == null)
            {
                var candidateMeTask = new TaskCompletionSource<CommunicatorContact>();
                if (ReferenceEquals(
                    Interlocked.CompareExchange(ref meTask, candidateMeTask, null),
                    null
                ))
                {
                    SendCommand(new MeCommand());
                    // GetContactTimeout is reused for Me. With the default 3 s, no MeNotification
                    // by then faults the shared task with TimeoutException.
                    ControlTimeout(candidateMeTask, configuration.Timeouts.GetContactTimeout, SetGetMeTimeOuted);
                    return candidateMeTask.Task;
                }

                meTaskAtStartMoment = meTask;
            }

            return meTaskAtStartMoment.Task;
        }

        public Task<CommunicatorContact> GetContact(string uri)
        {
            CheckForDisposed();
            // Keys compare ignoring case, so GetContact("A@x") and GetContact("a@x") issued while
            // one is pending share a single request. The entry is removed on reply or timeout, so
            // a later call sends a new command.
            return getUserTasks.GetOrAdd(uri, StartGetContact).Task;
        }

        public void CallContact(string contactEmail)
        {
            CheckForDisposed();
            // No task is returned. Send failures are logged inside SendCommand and never reach the
            // caller.
            SendCommand(new CallByEmailCommand(contactEmail));
        }

        public void SubscribeOnCommunicatorConfiguration()
        {
            CheckForDisposed();
            SendCommand(new SubscribeOnConfigurationCommand());
        }

        public Task<bool> IsCommunicatorConnected()
        {
            CheckForDisposed();
            // Same compare-and-swap single-flight pattern as Me: concurrent callers share one
            // pending check, and only one HealthCommand is sent.
            var communicatorHealthCheckTaskAtStartMoment = communicatorHealthCheckTask;
            while (communicatorHealthCheckTaskAtStartMoment == null)
            {
                var candidateIsCommunicatorUpTask = new TaskCompletionSource<bool>();
                if (ReferenceEquals(
                    Interlocked.CompareExchange(ref communicatorHealthCheckTask, candidateIsCommunicatorUpTask, null),
                    null
                ))
                {
                    SendCommand(new HealthCommand());
                    // With the default 1 s HealthCheckTimeout, a missing HealthNotification ends
                    // the task with false rather than an exception.
                    ControlTimeout(
                        candidateIsCommunicatorUpTask,
                        configuration.Timeouts.HealthCheckTimeout,
                        SetCommunicatorHealthCheckTimedOut
                    );
                    return candidateIsCommunicatorUpTask.Task;
                }

                communicatorHealthCheckTaskAtStartMoment = communicatorHealthCheckTask;
            }

            return communicatorHealthCheckTaskAtStartMoment.Task;
        }

        public void CallPhoneNumber(string phoneNumber)
        {
            CheckForDisposed();
            SendCommand(new CallByPhoneCommand(phoneNumber));
        }

        public void Chat(string contactEmail)
        {
            CheckForDisposed();
            SendCommand(new ChatCommand(contactEmail));
        }

        public void SubscribeOnContactUpdates(string[] emails)
        {
            CheckForDisposed();
            SendCommand(new SubscribeOnStatusUpdateCommand(emails));
        }

        public void VideoCall(string contactEmail)
        {
            CheckForDisposed();
            SendCommand(new VideoCallCommand(contactEmail));
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // The subscriber goes first, cancelling the receive loop that calls Consume. The
                // publisher then stops its send loop and releases its socket.
                subscriber?.Dispose();
                publisher?.Dispose();
                disposed = true;
            }
        }

        void ISubscriberNotificationListener.Consume(CommunicatorNotification notification)
        {
            // Runs on the subscriber's receive thread, once per notification, so a slow handler or
            // listener delays every later notification. Exceptions escaping here, such as from
            // ValidateGetContactNotification, are caught and logged by the subscriber.
            Guard.NotNull(notification, nameof(notification));

            logger.Trace($"Notification received {notification.Notification}.");

            // Matched on the concrete type produced by the subscriber's deserializer. Any type
            // without a case is only traced.
            switch (notification)
            {
                case MeNotification meNotification:
                    SetMeResult(meNotification);
                    break;
                case ConfigurationNotification configurationNotification:
                    NotifyListenersNewConfiguration(configurationNotification);
                    break;
                case GetContactNotification getContactNotification:
                    SetContactResult(getContactNotification);
                    break;
                case StatusUpdateNotification statusUpdateNotification:
                    NotifyListeners(statusUpdateNotification);
                    break;
                case HealthNotification uniteHealthNotification:
                    SetCommunicatorHealthCheckResult(uniteHealthNotification);
                    break;
                case CommunicationStartedNotification _:
                    NotifyListenersCommunicatorUp();
                    break;
                case CommunicationStoppedNotification _:
                    NotifyListenersCommunicatorDown();
                    break;
                default:
                    LogSkippedNotification(notification);
                    break;
            }
        }

        private void NotifyListeners(StatusUpdateNotification contactStatusUpdate)
        {
            // Listeners are called on a copy taken under the lock, so a listener may add or remove
            // listeners during the call. A throwing listener is logged, and the rest are still
            // notified.
            var listenersCopy = Snapshot(listeners);
            foreach (var listener in listenersCopy)
            {
                try
                {
                    listener.Consume(contactStatusUpdate.Contacts);
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Listener {listener} failed to consume notification.");
                }
            }
        }

        private void NotifyListenersCommunicatorUp()
        {
            // Only service listeners receive connection up and down events.
            var listenersCopy = Snapshot(serviceNotificationsListeners);
            foreach (var listener in listenersCopy)
            {
                try
                {
                    listener.OnCommunicatorConnectionUp();
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Listener {listener} failed to consume Communicator up notification.");
                }
            }
        }

        private void NotifyListenersCommunicatorDown()
        {
            var listenersCopy = Snapshot(serviceNotificationsListeners);
            foreach (var listener in listenersCopy)
            {
                try
                {
                    listener.OnCommunicatorConnectionDown();
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Listener {listener} failed to consume Communicator down notification.");
                }
            }
        }

        private void GenerateKeys()
        {
            // A new key pair on every Connect. Both buffers are kept in fields: the publisher uses
            // them as its server keys and each subscriber as its client keys.
            Z85.CurveKeypair(out publicKey, out secretKey);
        }

        /// <summary>
        /// Every attempt uses the same fixed port, which the communicator expects. Only "address in
        /// use" errors are retried, after ConnectAttemptsInterval, so a port that its holder
        /// releases meanwhile is bound. Other bind errors propagate on the first attempt. With
        /// ConnectAttempts at zero or below, the loop never runs, so no endpoint is set and no
        /// exception is thrown.
        /// </summary>
        private void ConnectPublisher()
        {
            logger.Debug("Creating new communication publisher.");

            var connectAttempts = configuration.Connection.ConnectAttempts;
            while (connectAttempts > 0)
            {
                var port = 23251;

                try
                {
                    publisher.Start(port, publicKey, secretKey);
                    // The public key is turned into text with the same ZContext.Encoding the
                    // subscriber uses to turn the configured communicator key into bytes.
                    Endpoint = new Endpoint(port, ZContext.Encoding.GetString(publicKey));
                    return;
                }
                catch (PublisherConnectionException ex) when(ex.Error.Equals(ZError.EADDRINUSE))
                {
                    // Trace with the defaults of 10 attempts and 500 ms: failures 1 to 9 each
                    // sleep, and the tenth rethrows, so a busy port fails after about 4.5 s of
                    // waiting.
                    connectAttempts--;
                    if (connectAttempts == 0)
                    {
                        throw;
                    }

                    Thread.Sleep(configuration.Connection.ConnectAttemptsInterval);
                }
            }
        }

        /// <summary>
        /// Swaps in a fresh subscriber. Timeouts call this to reconnect, and after Dispose it does
        /// nothing. If another thread replaced the subscriber first, the exchange fails and this
        /// attempt's instance is discarded instead.
        /// </summary>
        private void ConnectSubscriber()
        {
            if (disposed)
            {
                return;
            }

            logger.Debug("Creating new communication subscriber.");

            // Read before building the replacement, so the exchange below succeeds only if no
            // other thread swapped the field meanwhile.
            var existingSubscriber = subscriber;
            var newSubscriber = new Subscriber.Subscriber();
            // Set up before it is published: once published, a concurrent call may dispose it.
            newSubscriber.AddListener(this);
            // The configured communicator public key is the CURVE server key, and this client's
            // own pair identifies it.
            newSubscriber.Connect(
                configuration.Connection.CommunicatorPort,
                ZContext.Encoding.GetBytes(configuration.Connection.CommunicatorPublicKey),
                publicKey, 
                secretKey
            );
            if (ReferenceEquals(Interlocked.CompareExchange(ref subscriber, newSubscriber, existingSubscriber), existingSubscriber))
            {
                // Disposing the replaced subscriber cancels its receive loop.
                existingSubscriber?.Dispose();
            }
            else
            {
                newSubscriber.Dispose();
            }
        }

        private void LogSkippedNotification(CommunicatorNotification uniteNotification)
        {
            logger.Trace($"Notification skipped {uniteNotification.Notification}.");
        }

        private void SetMeResult(MeNotification meNotification)
        {
            // The pending request is read once. A MeNotification that arrives with no request
            // pending, for example after a timeout cleared it, is dropped.
            var meTaskAtStartMoment = meTask;
            if (meTaskAtStartMoment != null)
            {
                if (meNotification.StatusCode == NotificationStatusCode.Ok)
                {
                    meTaskAtStartMoment.TrySetResult(meNotification.Contact);
                }
                else
                {
                    // Any non-Ok status faults the shared task with the code and message from the
                    // notification.
                    meTaskAtStartMoment.TrySetException(
                        new NotificationFailedException<MeNotification>(meNotification.StatusCode, meNotification.ErrorMessage)
                    );
                    logger.Error($"Error getting me. Status code: {meNotification.StatusCode}. Message: {meNotification.ErrorMessage}.");
                }

                // Cleared by compare-and-swap, so a slot that a timeout or a newer request already
                // replaced is left alone. The next Me call then sends a fresh command.
                Interlocked.CompareExchange(ref meTask, null, meTaskAtStartMoment);
            }
        }

        private void NotifyListenersNewConfiguration(ConfigurationNotification configurationNotification)
        {
            foreach (var serviceListener in Snapshot(serviceNotificationsListeners))
            {
                try
                {
                    // Each listener gets its own configuration object carrying only the
                    // DetailedLogging flag.
                    serviceListener.OnConfigurationChanged(new CommunicatorLoggingConfiguration
                    {
                        DetailedLogging = configurationNotification.DetailedLogging
                    });
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Listener {serviceListener} failed to consume notification.");
                }
            }
        }

        private void SetContactResult(GetContactNotification contactNotification)
        {
            // Throws before any lookup. In that case the subscriber logs the exception and the
            // pending task is left for its timeout.
            ValidateGetContactNotification(contactNotification);

            // The reply is matched by the contact's email, compared ignoring case. It completes
            // the request for a uri only when that uri equals the email in that sense.
            if (getUserTasks.TryGetValue(contactNotification.Contact.Email, out var getUserTask))
            {
                ((ICollection<KeyValuePair<string, TaskCompletionSource<CommunicatorContact>>>)getUserTasks).Remove(
                    new KeyValuePair<string, TaskCompletionSource<CommunicatorContact>>(
                        contactNotification.Contact.Email, getUserTask
                    )
                );
                // The ICollection Remove above deletes the entry only if it still maps to this
                // exact task, so a newer request under the same key survives. Every non-Ok status
                // becomes ContactNotFoundException.
                if (contactNotification.StatusCode ==  NotificationStatusCode.Ok)
                {
                    getUserTask.TrySetResult(contactNotification.Contact);
                }
                else
                {
                    logger.Error($"Error getting contact {contactNotification.Contact.Email}. Status code: {contactNotification.StatusCode} Message: {contactNotification.ErrorMessage}.");
                    try
                    {
                        // Thrown and caught so the exception carries a stack trace before it is
                        // stored in the task.
                        throw new ContactNotFoundException(contactNotification.Contact.Email);
                    }
                    catch (Exception ex)
                    {
                        getUserTask.TrySetException(ex);
                    }
                }
            }
        }

        private void ValidateGetContactNotification(GetContactNotification notification)
        {
            var validationErrors = new List<string>();
            // Email is checked for every status because it is the lookup key. Presence and
            // capabilities matter only for an Ok reply. All problems are joined into one message,
            // e.g. "Contact presence missing., Contact capabilities missing.".
            if (notification.Contact?.Email is null)
            {
                validationErrors.Add("Contact email missing.");
            }

            if (notification.StatusCode == NotificationStatusCode.Ok && notification.Contact?.Presence is null)
            {
                validationErrors.Add("Contact presence missing.");
            }

            if (notification.StatusCode == NotificationStatusCode.Ok && notification.Contact?.Capabilities is null)
            {
                validationErrors.Add("Contact capabilities missing.");
            }

            if (validationErrors.Count != 0)
            {
                throw new ArgumentException(string.Join(", ", validationErrors), nameof(notification));
            }
        }

        private void SendCommand(CommunicatorCommand command)
        {
            try
            {
                // The publisher only serializes and queues. Any exception, such as
                // ObjectDisposedException after Dispose, is logged and swallowed here.
                publisher.SendCommand(command);
            }
            catch (Exception e)
            {
                logger.Error(e, $"Error while sending command {command}.");
            }
        }

        private void CheckForDisposed()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }
        }

        private TaskCompletionSource<CommunicatorContact> StartGetContact(string contactUri)
        {
            // Runs as GetOrAdd's value factory. The returned source becomes the dictionary entry
            // that replies and the timeout look up.
            var contactTask = new TaskCompletionSource<CommunicatorContact>();
            SendCommand(new GetContactCommand(contactUri));
            // The timeout removes the entry by the uri it was stored under, not by a reply's
            // email.
            ControlTimeout(contactTask, configuration.Timeouts.GetContactTimeout, (tcs) => SetGetContactTimeOuted(contactUri, tcs));
            return contactTask;
        }

        private void SetGetMeTimeOuted(
            TaskCompletionSource<CommunicatorContact> meTaskAtStartMoment
        )
        {
            logger.Warn("Getting me timed out.");
            // The slot is cleared before faulting, so a caller woken by the fault can start a new
            // Me with a new command. ConnectSubscriber treats the silence as a broken subscription
            // and swaps in a new subscriber.
            Interlocked.CompareExchange(ref meTask, null, meTaskAtStartMoment);
            ConnectSubscriber();
            try
            {
                throw new TimeoutException();
            }
            catch (Exception exception)
            {
                meTaskAtStartMoment.TrySetException(exception);
            }
        }

        private void SetGetContactTimeOuted(string contactUri, TaskCompletionSource<CommunicatorContact> contactTaskAtStartMoment)
        {
            logger.Warn($"Getting contact {contactUri} timed out.");
            ((ICollection<KeyValuePair<string, TaskCompletionSource<CommunicatorContact>>>)getUserTasks).Remove(new KeyValuePair<string, TaskCompletionSource<CommunicatorContact>>(contactUri, contactTaskAtStartMoment));
            // A missed contact reply also replaces the subscriber, the same as a Me or health
            // timeout.
            ConnectSubscriber();
            try
            {
                throw new TimeoutException();
            }
            catch (Exception exception)
            {
                contactTaskAtStartMoment.TrySetException(exception);
            }
        }

        private void SetCommunicatorHealthCheckTimedOut(TaskCompletionSource<bool> uniteHealthCheckTaskAtStartMoment)
        {
            logger.Warn("Health check timed out.");
            Interlocked.CompareExchange(
                ref communicatorHealthCheckTask, null, uniteHealthCheckTaskAtStartMoment
            );
            ConnectSubscriber();
            // A missing reply reads as not connected, so the health task ends with false instead
            // of faulting.
            uniteHealthCheckTaskAtStartMoment.TrySetResult(false);
        }

        private void SetCommunicatorHealthCheckResult(HealthNotification healthNotification)
        {
            var uniteHealthCheckTaskAtStartMoment = communicatorHealthCheckTask;
            if (uniteHealthCheckTaskAtStartMoment != null)
            {
                // Any non-Ok status also gives false. The slot is cleared afterwards, and only if
                // it still holds this task.
                uniteHealthCheckTaskAtStartMoment.TrySetResult(healthNotification.StatusCode == NotificationStatusCode.Ok);
                Interlocked.CompareExchange(
                    ref communicatorHealthCheckTask, null, uniteHealthCheckTaskAtStartMoment
                );
            }
        }

        private void ControlTimeout<T>(
            TaskCompletionSource<T> taskCompletionSource,
            TimeSpan timeout,
            Action<TaskCompletionSource<T>> onTimeout
        )
        {
            // Each timed request occupies one thread-pool thread, blocked in Wait for up to the
            // timeout.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Wait returns true as soon as a reply completes the task. If a reply faulted
                    // it, Wait throws AggregateException, which the catch below absorbs, since no
                    // timeout handling is needed then.
                    var isTaskCompleted = taskCompletionSource.Task.Wait(timeout);
                    if (!isTaskCompleted)
                    {
                        // A reply arriving after Wait returned false is harmless, because the
                        // handlers complete the task only through Try methods.
                        onTimeout?.Invoke(taskCompletionSource);
                    }
                }
                catch (Exception)
                {
                    // Nothing to do here.
                }
            });
        }

        /// <summary>
        /// Copies a listener set under its lock, which AddListener and RemoveListener also take.
        /// </summary>
        private static T[] Snapshot<T>(HashSet<T> set)
        {
            lock (set)
            {
                return set.ToArray();
            }
        }

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private readonly IPublisher publisher;
        private readonly CommunicatorClientConfiguration configuration;
        private ISubscriber subscriber;
        /// <summary>
        /// The pending Me request shared by all callers, or null when none is outstanding. It is
        /// set and cleared only by compare-and-swap.
        /// </summary>
        private TaskCompletionSource<CommunicatorContact> meTask;
        /// <summary>
        /// Pending GetContact requests keyed by uri, compared ignoring case.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<CommunicatorContact>> getUserTasks = new ConcurrentDictionary<string, TaskCompletionSource<CommunicatorContact>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The pending health check, or null. It has the same lifecycle as meTask.
        /// </summary>
        private TaskCompletionSource<bool> communicatorHealthCheckTask;
        private readonly HashSet<ICommunicatorNotificationsListener> listeners = new HashSet<ICommunicatorNotificationsListener>();
        private readonly HashSet<ICommunicatorServiceNotificationsListener> serviceNotificationsListeners = new HashSet<ICommunicatorServiceNotificationsListener>();
        private bool disposed = false;
        /// <summary>
        /// Filled by Connect and read again on every ConnectSubscriber call, so reconnects reuse
        /// the same pair.
        /// </summary>
        private byte[] publicKey;
        private byte[] secretKey;
    }
}
