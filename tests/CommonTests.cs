/*
 * Exercises the shared infrastructure in isolation. It covers the message bus routing by message
 * type, both per bus and across all buses, and the retry policy's attempt count and exception
 * filter. It also covers the repeating and delayed task runners' timing and shutdown, and the
 * registry object serializer's round trip under the current user's hive. Timing tests poll with
 * bounded waits, then sleep briefly so a late extra run would still be counted.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using OfficeIntegration.Common.Configuration;
using OfficeIntegration.Common.Messaging;
using OfficeIntegration.Common.Retries;
using OfficeIntegration.Common.TaskRunner;
using OfficeIntegration.Common.Utils;
using Xunit;

namespace OfficeIntegration.Tests
{
    public class CommonTests
    {
        private class FirstMessage : IMessage { }

        private class SecondMessage : IMessage { }

        /// <summary>
        /// Records every message it is given, so a test can count deliveries per listener and per
        /// message type.
        /// </summary>
        private class Listener<T> : IMessageBusListener<T> where T : IMessage
        {
            public List<T> Received { get; } = new List<T>();

            public void Consume(T message) => Received.Add(message);
        }

        /// <summary>
        /// Non-default property values let the registry round trip show which values were read back
        /// and which were left as constructed.
        /// </summary>
        public class Section
        {
            public int Number { get; set; } = 7;
            public string Text { get; set; } = "default";
            public TimeSpan Interval { get; set; } = TimeSpan.FromSeconds(10);
            public bool Flag { get; set; }
            public Section Inner { get; set; }
        }

        [Fact]
        public void MessageBusDeliversByTypeAndStopsAfterRemove()
        {
            var bus = new MessageBus();
            var first = new Listener<FirstMessage>();
            var second = new Listener<SecondMessage>();
            bus.AddListener(first);
            bus.AddListener(second);

            // Only the first listener matches the published type, and after its removal the second
            // publish reaches no one, so it ends with exactly one message.
            bus.Publish(new FirstMessage());
            bus.RemoveListener(first);
            bus.Publish(new FirstMessage());

            Assert.Single(first.Received);
            Assert.Empty(second.Received);
        }

        [Fact]
        public void PublishWideReachesEveryBus()
        {
            var listeners = new[] { new Listener<SecondMessage>(), new Listener<SecondMessage>() };
            var buses = new[] { new MessageBus(), new MessageBus() };
            buses[0].AddListener(listeners[0]);
            // The second bus holds its listener weakly; the listener stays reachable through the
            // array, so it must still receive the wide publish.
            buses[1].AddWeakListener(listeners[1]);

            MessageBus.PublishWide(new SecondMessage());

            Assert.All(listeners, listener => Assert.Single(listener.Received));
            // Keeps both buses reachable until after the wide publish, so the result does not
            // depend on when the garbage collector runs.
            GC.KeepAlive(buses);
        }

        [Fact]
        public async Task RetryPolicyRetriesOnlyItsExceptionAndGivesUp()
        {
            // Three attempts with no pause between them; only TimeoutException is treated as
            // retryable.
            var policy = new RetryPolicy<TimeoutException>(3, TimeSpan.Zero);
            var calls = 0;
            var retried = new List<string>();

            await Assert.ThrowsAsync<TimeoutException>(() => policy.ExecuteWithRetry<int>(
                () => { calls++; throw new TimeoutException(); }, (e, name) => retried.Add(name), "action"));
            Assert.Equal(3, calls);
            // Three calls but only two callback invocations: the callback runs before each retry,
            // not after the final failure, and the last exception propagates to the caller.
            Assert.Equal(2, retried.Count);

            calls = 0;
            await Assert.ThrowsAsync<InvalidOperationException>(() => policy.ExecuteWithRetry<int>(
                () => { calls++; throw new InvalidOperationException(); }, null, "other"));
            // Any other exception type escapes on the first call without a retry or a callback.
            Assert.Equal(1, calls);

            calls = 0;
            // The first call makes calls 1, and 1 < 2 throws a timeout; the retry makes it 2, and
            // 2 < 2 is false, so the task yields 5.
            Assert.Equal(5, await policy.ExecuteWithRetry(() => ++calls < 2 ? throw new TimeoutException() : Task.FromResult(5), null, "late"));
        }

        [Fact]
        public void RepeatRunnerRunsUntilDisposed()
        {
            var runs = 0;
            var runner = new TaskRunnerFactory().Create(new RepeatActionTaskInfo(TimeSpan.FromMilliseconds(20), token => Interlocked.Increment(ref runs)));
            runner.Start();
            // Waits at most 5 s for three runs at a 20 ms interval, so a stalled runner fails the
            // assertion below instead of hanging.
            SpinWait.SpinUntil(() => Volatile.Read(ref runs) >= 3, 5000);
            runner.Dispose();
            var afterDispose = Volatile.Read(ref runs);
            // Gives a disposed runner time to show any run it should no longer make.
            Thread.Sleep(100);

            Assert.True(afterDispose >= 3, $"ran {afterDispose} times");
            // A run already in progress when Dispose is called may still finish, hence the slack
            // of one.
            Assert.InRange(Volatile.Read(ref runs), afterDispose, afterDispose + 1);
        }

        [Fact]
        public void DelayedRunnerFiresOnceAndNotAfterCancel()
        {
            var fired = 0;
            var factory = new TaskRunnerFactory();
            var runner = factory.Create(new DelayedActionTaskInfo(TimeSpan.FromMilliseconds(50), token => Interlocked.Increment(ref fired)));
            runner.RunIfNotRunning();
            // The second call must be ignored while the first delayed action is still pending.
            runner.RunIfNotRunning();
            Assert.True(SpinWait.SpinUntil(() => Volatile.Read(ref fired) > 0, 5000));
            // Waits well past the 50 ms delay so a second firing would be counted before the
            // assertion.
            Thread.Sleep(200);
            Assert.Equal(1, fired);

            var cancelled = factory.Create(new DelayedActionTaskInfo(TimeSpan.FromMilliseconds(100), token => Interlocked.Increment(ref fired)));
            cancelled.RunIfNotRunning();
            // Cancelling within the 100 ms delay must stop the action; fired stays at 1, left over
            // from the first runner.
            cancelled.Cancel();
            Thread.Sleep(300);
            Assert.Equal(1, fired);
        }

        [Fact]
        public void RegistrySerializerRoundTripsAndKeepsDefaults()
        {
            // A fresh key name per run keeps runs from seeing each other's values; the finally
            // block removes the key even when an assertion fails.
            var path = @"Software\OfficeIntegrationTests\" + Guid.NewGuid().ToString("N");
            var serializer = new WindowsRegistryObjectSerializer();
            try
            {
                // An absent key deserializes to null rather than to a default-constructed object.
                Assert.Null(serializer.Deserialize<Section>(RegistryHive.CurrentUser, path));

                // Text is null, so the default of the object passed to Deserialize survives the
                // read; the nested section's own Inner is null and must read back as null.
                serializer.Serialize(RegistryHive.CurrentUser, path, new Section { Number = 3, Text = null, Interval = TimeSpan.FromMilliseconds(1500), Flag = true, Inner = new Section { Text = "inner" } });
                var read = serializer.Deserialize(RegistryHive.CurrentUser, path, new Section());

                Assert.Equal(3, read.Number);
                Assert.Equal("default", read.Text);
                Assert.Equal(TimeSpan.FromMilliseconds(1500), read.Interval);
                Assert.True(read.Flag);
                Assert.Equal("inner", read.Inner.Text);
                Assert.Null(read.Inner.Inner);
            }
            finally
            {
                RegistryHelper.SafeDeleteKey(Registry.CurrentUser, path);
            }
        }

        [Fact]
        public void SafeDeleteOfAbsentKeyDoesNothing()
        {
            // Deleting a key that does not exist must return without throwing.
            RegistryHelper.SafeDeleteKey(Registry.CurrentUser, @"Software\OfficeIntegrationTests\absent-" + Guid.NewGuid().ToString("N"));
            Assert.Null(RegistryHelper.OpenRegistryKey(@"HKEY_CURRENT_USER\Software\OfficeIntegrationTests\absent", false));
        }
    }
}
