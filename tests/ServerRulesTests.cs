/*
 * Tests components in-process beneath running as the IM provider. CommunicatorStateMonitor is
 * driven by a scripted fake client and a MessageBus. The subscription limit proxy and the
 * resilient proxy wrap the same fake, and ConfigurationManager is checked against the provider
 * registry key. FakeCommunicator timestamps each call and takes its answers from queues. Listener
 * records a snapshot of the fake's ping count as each bus message arrives. ProviderKey saves the
 * two connection values and restores them afterwards.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunicationContract;
using CommunicationContract.Exceptions;
using CommunicationContract.Model;
using Microsoft.Win32;
using OfficeIntegration.Common.Messaging;
using OfficeIntegration.Common.TaskRunner;
using OfficeIntegrationServer.CommunicatorProxy;
using OfficeIntegrationServer.Configuration;
using OfficeIntegrationServer.Configuration.Exceptions;
using OfficeIntegrationServer.LogManager;
using OfficeIntegrationServer.StateMonitoring.Communicator;
using OfficeIntegrationServer.StateMonitoring.Communicator.Messages;
using Xunit;

namespace OfficeIntegration.Tests;

/// <summary>The rules beneath running as the IM provider: monitoring, proxies, provider key.</summary>
[Collection("DesktopCommunicator key")]
public class ServerRulesTests
{
    [Fact]
    public void MonitorReportsUpOnChangeAndDownAfterEnoughFailedPings()
    {
        var fake = new FakeCommunicator();
        var bus = new MessageBus();
        // The snapshot is the ping count when the message arrives, so each up or down message is
        // tied to the ping that caused it.
        var up = Listen<CommunicatorUpMessage>(bus, () => fake.Pinged);
        var down = Listen<CommunicatorDownMessage>(bus, () => fake.Pinged);
        // Threshold 3; a ping that throws counts as failed, a success resets the count.
        foreach (var ping in new bool?[] { true, true, false, null, true, false, null, false })
        {
            fake.Pings.Enqueue(ping);
        }

        using (var monitor = NewMonitor(fake, bus, new FakeLog(), 300))
        {
            monitor.Start();
            ((ICommunicatorServiceNotificationsListener)monitor).OnCommunicatorConnectionUp();
            Assert.True(SpinWait.SpinUntil(() => up.Count == 2, 5000));
            Thread.Sleep(300); // past ConnectionEstablishTimeout, which connection-up cancelled
            Assert.Equal(new[] { 1, 9 }, up.Seen);
            Assert.Equal(new[] { 8 }, down.Seen);
            // The configuration subscription is made exactly once, on connection-up.
            Assert.Equal(1, fake.Count("SubscribeOnCommunicatorConfiguration"));
            ((ICommunicatorServiceNotificationsListener)monitor).OnCommunicatorConnectionUp(); // keeps the one ping loop
        }

        var pinged = fake.Pinged;
        Thread.Sleep(200); // no ping loop outlives Dispose
        // Allows one ping that was already in flight as Dispose ran.
        Assert.InRange(fake.Pinged, pinged, pinged + 1);

        // A connection-up that arrives as Start registers cancels the failure timer.
        var early = new FakeCommunicator { UpWhenListened = true };
        var earlyBus = new MessageBus();
        var earlyDown = Listen<CommunicatorDownMessage>(earlyBus);
        // Uses a 100 ms connection timeout. The 300 ms sleep gives the timer ample time to fire
        // had the early connection-up not cancelled it.
        using (var monitor = NewMonitor(early, earlyBus, new FakeLog(), 100))
        {
            monitor.Start();
            Thread.Sleep(300);
            Assert.Equal(0, earlyDown.Count);
        }
    }

    [Fact]
    public void MonitorReportsDownWithoutConnectionForwardsLoggingAndStopsWhenDisposed()
    {
        var fake = new FakeCommunicator();
        var bus = new MessageBus();
        var down = Listen<CommunicatorDownMessage>(bus);
        var log = new FakeLog();
        var monitor = NewMonitor(fake, bus, log, 100);
        monitor.Start();
        var listener = fake.ServiceListener;
        // The 100 ms connection timeout passes without a connection-up, which gives one down
        // message. An explicit connection-down adds the second.
        Assert.True(SpinWait.SpinUntil(() => down.Count == 1, 5000)); // no connection-up in time
        listener.OnCommunicatorConnectionDown();
        Assert.Equal(2, down.Count);

        listener.OnConfigurationChanged(new CommunicatorLoggingConfiguration { DetailedLogging = true });
        log.Fail = true; // a failing log manager must not break notification handling
        // The failing call is still recorded, so both levels reach the log manager.
        listener.OnConfigurationChanged(new CommunicatorLoggingConfiguration { DetailedLogging = false });
        Assert.Equal(new[] { true, false }, log.Levels);

        monitor.Dispose();
        // Dispose removes the service listener. The stale listener reference then produces no
        // further down messages.
        Assert.Null(fake.ServiceListener);
        listener.OnCommunicatorConnectionDown();
        Assert.Equal(2, down.Count);
        // No ping ran, because pinging starts only after a connection-up.
        Assert.Equal(0, fake.Pinged);
    }

    [Fact]
    public void SubscriptionLimitProxySendsFirstFiftyOnceAfterQuietPeriod()
    {
        var fake = new FakeCommunicator();
        // Requests are held until 500 ms pass without a new one. Each new request replaces the
        // pending one.
        var proxy = new CommunicatorSubscriptionLimitProxy(fake, new CommunicatorSubscriptionLimitProxyConfiguration { SubscribePostpone = TimeSpan.FromMilliseconds(500) });
        // Builds c59 … c00 in that order. The first fifty are c59 … c10, which are sent in sorted
        // order c10 … c59, so the limit applies to the requested order before sorting.
        var many = Enumerable.Range(0, 60).Reverse().Select(i => $"c{i:00}@x.com").ToArray();

        proxy.SubscribeOnContactUpdates(new[] { "b@x.com", "a@x.com" });
        Thread.Sleep(100);
        proxy.SubscribeOnContactUpdates(many);
        var last = fake.Now;
        // Nothing is sent while the call is still in progress.
        Assert.Empty(fake.Calls);
        Assert.True(SpinWait.SpinUntil(() => fake.Calls.Count == 1, 5000));
        var sent = fake.Calls.Single();
        Assert.Equal("Subscribe " + string.Join(",", many.Take(50).OrderBy(e => e)), sent.Call);
        // Allows 50 ms of timer slack against the 500 ms quiet period.
        Assert.True(sent.At - last >= 450, $"sent {sent.At - last} ms after the last request");

        // The same fifty addresses in another order count as the set already sent, so nothing goes
        // out.
        proxy.SubscribeOnContactUpdates(many.Take(50).Reverse().ToArray()); // the same set
        Thread.Sleep(700);
        Assert.Single(fake.Calls);
        proxy.SubscribeOnContactUpdates(new[] { "a@x.com" });
        Assert.True(SpinWait.SpinUntil(() => fake.Calls.Count == 2, 5000));

        fake.SubscribeFailures.Enqueue(new TimeoutException());
        proxy.SubscribeOnContactUpdates(new[] { "b@x.com" });
        Assert.True(SpinWait.SpinUntil(() => fake.Calls.Count == 3, 5000)); // this one fails
        Thread.Sleep(100);
        proxy.SubscribeOnContactUpdates(new[] { "b@x.com" });
        // A set whose send failed is not kept as sent, so asking for it again sends it again.
        Assert.True(SpinWait.SpinUntil(() => fake.Calls.Count == 4, 5000), "a repeat after a failure is sent again");
    }

    [Fact]
    public async Task ResilientProxyRetriesOnlyTimeouts()
    {
        var fake = new FakeCommunicator();
        // InvokeCommandAttempts counts every call made. Three timeouts mean three Me calls, and
        // the last exception reaches the caller.
        var proxy = new CommunicatorResilientProxy(fake, new CommunicatorResilientProxyConfiguration { InvokeCommandAttempts = 3 });
        for (var i = 0; i < 3; i++)
        {
            fake.MeFailures.Enqueue(new TimeoutException());
        }

        await Assert.ThrowsAsync<TimeoutException>(() => proxy.Me());
        Assert.Equal(3, fake.Count("Me"));
        // A missing contact is not retried, so GetContact is called once.
        await Assert.ThrowsAsync<ContactNotFoundException>(() => proxy.GetContact("nobody@x.com"));
        Assert.Equal(1, fake.Count("GetContact"));
    }

    [Fact]
    public void ConfigurationNeedsCommunicatorKeyAndStoresIntegrationKey()
    {
        using (new ProviderKey())
        {
            var manager = new ConfigurationManager();
            // Both a removed value and an empty string count as absent.
            ProviderKey.Set(ProviderKey.Communicator, null);
            Assert.Throws<CommunicatorConnectionSettingsAbsentException>(() => manager.BuildOfficeIntegrationConfiguration());
            ProviderKey.Set(ProviderKey.Communicator, "");
            Assert.Throws<CommunicatorConnectionSettingsAbsentException>(() => manager.BuildOfficeIntegrationConfiguration());

            ProviderKey.Set(ProviderKey.Communicator, "communicator-key");
            var connection = manager.BuildOfficeIntegrationConfiguration().Communicator.Connection;
            // The communicator port 23250 comes from the configuration, and the public key comes
            // from the registry.
            Assert.Equal((23250, "communicator-key"), (connection.CommunicatorPort, connection.CommunicatorPublicKey));
            manager.SaveIntegrationEndpoint(new Endpoint(23251, "integration-key"));
            // Saving the integration endpoint writes only its key and leaves the communicator key
            // unchanged.
            Assert.Equal("integration-key", ProviderKey.Get(ProviderKey.Integration));
            Assert.Equal("communicator-key", ProviderKey.Get(ProviderKey.Communicator));
        }
    }

    /// <summary>
    /// Pings every 20 ms and reports down after three failures. Only the connection timeout changes
    /// between tests.
    /// </summary>
    private static CommunicatorStateMonitor NewMonitor(FakeCommunicator fake, MessageBus bus, IIntegrationLogConfigurationManager log, int connectMs) =>
        new CommunicatorStateMonitor(fake, bus, new CommunicatorStateMonitorConfiguration
        {
            CommunicatorPingInterval = TimeSpan.FromMilliseconds(20),
            ConnectionEstablishTimeout = TimeSpan.FromMilliseconds(connectMs),
            CommunicatorHealthCheckFailsRequiredToAcceptNonReachable = 3,
        }, log, new TaskRunnerFactory());

    /// <summary>
    /// Without a snapshot function every message is recorded as 0, so only Count is meaningful.
    /// </summary>
    internal static Listener<T> Listen<T>(MessageBus bus, Func<int> snapshot = null) where T : IMessage
    {
        var listener = new Listener<T>(snapshot);
        bus.AddListener(listener);
        return listener;
    }

    /// <summary>Records each message with a snapshot taken as it arrives.</summary>
    internal sealed class Listener<T> : IMessageBusListener<T> where T : IMessage
    {
        /// <summary>
        /// Consume runs on the monitor's threads while the test reads, hence the concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<int> seen = new ConcurrentQueue<int>();
        private readonly Func<int> snapshot;

        public Listener(Func<int> snapshot) => this.snapshot = snapshot;
        public int[] Seen => seen.ToArray();
        public int Count => seen.Count;
        public void Consume(T message) => seen.Enqueue(snapshot?.Invoke() ?? 0);
    }

    private sealed class FakeLog : IIntegrationLogConfigurationManager
    {
        public readonly List<bool> Levels = new List<bool>();
        public bool Fail;

        /// <summary>
        /// Records the level before throwing, so a failing call still shows in Levels.
        /// </summary>
        public void SetConfiguration(bool detailedLogging)
        {
            Levels.Add(detailedLogging);
            if (Fail) throw new InvalidOperationException("no logging configuration");
        }
    }

    /// <summary>
    /// Saves the provider key's two values and puts them back on Dispose (and removes the key if
    /// it was not there and is left empty). Each access opens its own handle: under Mono an open
    /// handle does not see what other handles write.
    /// </summary>
    internal sealed class ProviderKey : IDisposable
    {
        public const string Node = @"Software\IM Providers\DesktopCommunicator";
        public const string Communicator = "CommunicatorConnectionSettings", Integration = "IntegrationConnectionSettings";
        /// <summary>
        /// Field initializers run when the object is constructed, so they capture the key before
        /// the test changes it.
        /// </summary>
        private readonly bool existed = Exists();
        private readonly object communicator = Get(Communicator), integration = Get(Integration);

        public static object Get(string name) => RegistrationTests.Get(Registry.CurrentUser, Node, name);

        /// <summary>Stores the value, or removes it when null.</summary>
        public static void Set(string name, object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(Node))
            {
                // Passing false means removing a missing value is not an error.
                if (value == null) key.DeleteValue(name, false);
                else key.SetValue(name, value);
            }
        }

        public void Dispose()
        {
            Set(Communicator, communicator);
            Set(Integration, integration);
            // Deletes the node only if this object found it missing and it is now empty, so values
            // or subkeys added by other code are left alone.
            if (!existed && Exists(empty: true))
            {
                Registry.CurrentUser.DeleteSubKey(Node, false);
            }
        }

        private static bool Exists(bool empty = false)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(Node)) return key != null && (!empty || key.ValueCount + key.SubKeyCount == 0);
        }
    }

    /// <summary>
    /// The communicator at the ICommunicatorClient boundary: records each command with the
    /// time it arrived, keeps the listeners, answers pings, Me and subscriptions from scripts
    /// (then succeeds) and GetContact from Contacts (ContactNotFoundException otherwise).
    /// UpWhenListened reports connection-up as a service listener is added.
    /// </summary>
    internal sealed class FakeCommunicator : ICommunicatorClient
    {
        /// <summary>
        /// Call text paired with milliseconds since this fake was created.
        /// </summary>
        public readonly ConcurrentQueue<(string Call, long At)> Calls = new ConcurrentQueue<(string, long)>();
        /// <summary>
        /// Once the queue is empty, every ping answers true.
        /// </summary>
        public readonly ConcurrentQueue<bool?> Pings = new ConcurrentQueue<bool?>(); // null: the ping throws
        /// <summary>
        /// Each queued failure is used once. Calls after that succeed.
        /// </summary>
        public readonly ConcurrentQueue<Exception> MeFailures = new ConcurrentQueue<Exception>();
        public readonly ConcurrentQueue<Exception> SubscribeFailures = new ConcurrentQueue<Exception>();
        public bool UpWhenListened;
        /// <summary>
        /// Case-insensitive, so any casing of a stored address finds it.
        /// </summary>
        public readonly Dictionary<string, Capability[]> Contacts = new Dictionary<string, Capability[]>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Public field so Interlocked can increment it. Tests read it directly.
        /// </summary>
        public int Pinged;
        private readonly Stopwatch clock = Stopwatch.StartNew();

        public ICommunicatorNotificationsListener ContactListener { get; private set; }
        public ICommunicatorServiceNotificationsListener ServiceListener { get; private set; }
        public long Now => clock.ElapsedMilliseconds;
        public Endpoint Endpoint => null;

        /// <summary>
        /// Matches by prefix, so a name also counts calls whose text starts with it, such as longer
        /// names that share the prefix.
        /// </summary>
        public int Count(string call) => Calls.Count(c => c.Call.StartsWith(call, StringComparison.Ordinal));
        public void AddListener(ICommunicatorNotificationsListener listener) => ContactListener = listener;
        public void RemoveListener(ICommunicatorNotificationsListener listener) => ContactListener = null;
        public void AddListener(ICommunicatorServiceNotificationsListener listener)
        {
            ServiceListener = listener;
            // Reports connection-up inside AddListener, while the monitor is still registering
            // during Start.
            if (UpWhenListened) listener.OnCommunicatorConnectionUp();
        }

        public void RemoveListener(ICommunicatorServiceNotificationsListener listener) => ServiceListener = null;
        public void Connect() => Record("Connect");
        public void SubscribeOnContactUpdates(string[] emails)
        {
            // Records the call before throwing, so failed sends also appear in Calls.
            Record("Subscribe " + string.Join(",", emails));
            if (SubscribeFailures.TryDequeue(out var failure)) throw failure;
        }

        public void CallPhoneNumber(string phoneNumber) => Record("CallPhoneNumber " + phoneNumber);
        public void Chat(string contactEmail) => Record("Chat " + contactEmail);
        public void VideoCall(string contactEmail) => Record("VideoCall " + contactEmail);
        public void CallContact(string contactEmail) => Record("CallContact " + contactEmail);
        public void SubscribeOnCommunicatorConfiguration() => Record("SubscribeOnCommunicatorConfiguration");
        public void Dispose() { }

        public Task<CommunicatorContact> Me()
        {
            Record("Me");
            // A faulted task makes an await throw the queued exception.
            return MeFailures.TryDequeue(out var failure)
                ? Task.FromException<CommunicatorContact>(failure)
                : Task.FromResult(new CommunicatorContact { Email = "me@x.com", Capabilities = new[] { Capability.Chat } });
        }

        public Task<CommunicatorContact> GetContact(string uri)
        {
            Record("GetContact " + uri);
            return Contacts.TryGetValue(uri, out var capabilities)
                ? Task.FromResult(new CommunicatorContact { Email = uri, Capabilities = capabilities, Presence = new Presence { Status = "Online" } })
                : Task.FromException<CommunicatorContact>(new ContactNotFoundException(uri));
        }

        /// <summary>
        /// Every call is counted, including those that fail. A scripted null returns a task faulted
        /// with TimeoutException.
        /// </summary>
        public Task<bool> IsCommunicatorConnected()
        {
            Interlocked.Increment(ref Pinged);
            var ping = Pings.TryDequeue(out var scripted) ? scripted : true;
            return ping.HasValue ? Task.FromResult(ping.Value) : Task.FromException<bool>(new TimeoutException());
        }

        private void Record(string call) => Calls.Enqueue((call, Now));
    }
}
