/*
 * Routes messages to listeners inside the process. Each bus keeps its own list of listener
 * entries, held strongly or weakly per message type. A static list of weak references to every bus
 * lets PublishWide reach all buses without keeping them alive. Both lists are copied under their
 * locks before any listener runs, so a listener may add or remove listeners, or publish again,
 * without blocking on a lock.
 */
namespace OfficeIntegration.Common.Messaging
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Hosting.Internal.Utils;

    using NLog;

    /// <summary>
    /// Delivers each published message to the listeners added for its type, on the publisher's
    /// thread. Every bus created is also reached by PublishWide.
    /// </summary>
    public class MessageBus
    {
        public MessageBus()
        {
            lock (buses)
            {
                // Drops buses that have already been collected, so the static list holds only
                // buses that are still alive.
                buses.RemoveAll(bus => !bus.TryGetTarget(out _));
                buses.Add(new WeakReference<MessageBus>(this));
            }
        }

        /// <summary>
        /// Publishes the message on every bus that is still alive.
        /// </summary>
        public static void PublishWide<T>(T message) where T : IMessage
        {
            MessageBus[] alive;
            lock (buses)
            {
                // Copies the live buses into an array under the lock, so publishing runs without
                // the lock and a bus created by a listener during the loop does not change it.
                alive = buses.Select(bus => bus.TryGetTarget(out var target) ? target : null).Where(bus => bus != null).ToArray();
            }

            foreach (var bus in alive)
            {
                bus.Publish(message);
            }
        }

        /// <summary>
        /// A listener that throws is logged and the others still get the message.
        /// </summary>
        public void Publish<T>(T message) where T : IMessage
        {
            Guard.NotNull(message, nameof(message));
            ListenerEntry[] entries;
            lock (listeners)
            {
                // Entries whose weak listener was collected are removed on each publish; a strong
                // entry always has a target and is never removed here.
                listeners.RemoveAll(entry => entry.Target == null);
                // IsInstanceOfType lets a listener added for a base type or interface receive
                // derived messages; a listener added for IMessage gets every message.
                entries = listeners.Where(entry => entry.MessageType.IsInstanceOfType(message)).ToArray();
            }

            foreach (var entry in entries)
            {
                // Target is read once into a local, which keeps a weak listener alive for the
                // call. It can already be null if the listener was collected after the copy was
                // taken.
                var target = entry.Target;
                try
                {
                    if (target != null)
                    {
                        entry.Deliver(target, message);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, $"Listener {target} failed to consume {message.GetType().Name}.");
                }
            }
        }

        public void AddListener<T>(IMessageBusListener<T> listener) where T : IMessage
        {
            Add(listener, false);
        }

        /// <summary>
        /// The bus keeps only a weak reference, so the listener can still be collected.
        /// </summary>
        public void AddWeakListener<T>(IMessageBusListener<T> listener) where T : IMessage
        {
            Add(listener, true);
        }

        public void RemoveListener<T>(IMessageBusListener<T> listener) where T : IMessage
        {
            lock (listeners)
            {
                // Removes only the entry with the same message type and the same instance, so a
                // listener added for two types needs two calls.
                listeners.RemoveAll(entry => entry.MessageType == typeof(T) && ReferenceEquals(entry.Target, listener));
            }
        }

        private void Add<T>(IMessageBusListener<T> listener, bool weak) where T : IMessage
        {
            Guard.NotNull(listener, nameof(listener));
            lock (listeners)
            {
                // Adding the same listener twice keeps one entry, so it is not called twice.
                if (!listeners.Any(entry => entry.MessageType == typeof(T) && ReferenceEquals(entry.Target, listener)))
                {
                    // The delivery delegate captures T, so the entry can cast the stored listener
                    // and the message back without reflection.
                    listeners.Add(new ListenerEntry(listener, typeof(T), (target, message) => ((IMessageBusListener<T>)target).Consume((T)message), weak));
                }
            }
        }

        private class ListenerEntry
        {
            public ListenerEntry(object listener, Type messageType, Action<object, IMessage> deliver, bool weak)
            {
                MessageType = messageType;
                Deliver = deliver;
                if (weak)
                {
                    weakTarget = new WeakReference(listener);
                }
                else
                {
                    strongTarget = listener;
                }
            }

            public Type MessageType { get; }

            public Action<object, IMessage> Deliver { get; }

            /// <summary>
            /// Returns the strong target when one is set, otherwise the weak reference's target,
            /// which is null once the listener is collected.
            /// </summary>
            public object Target => strongTarget ?? weakTarget?.Target;

            #region Private fields

            private readonly object strongTarget;
            private readonly WeakReference weakTarget;

            #endregion
        }

        #region Private fields

        private static readonly ILogger logger = LogManager.GetCurrentClassLogger();
        private static readonly List<WeakReference<MessageBus>> buses = new List<WeakReference<MessageBus>>();
        private readonly List<ListenerEntry> listeners = new List<ListenerEntry>();

        #endregion
    }
}
