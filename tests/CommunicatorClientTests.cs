/*
 * Runs the communicator client against an in-process peer over real ZeroMQ sockets on the loopback
 * interface. The peer binds a CURVE-server publisher for notifications, which the client connects
 * to. The client binds its own publisher, and the peer subscribes to it to read the client's
 * commands as JSON. Each test builds a peer, connects a client through it, then alternates Expect
 * and Send to check an outgoing command and complete the client's pending task. Disposal runs the
 * client first and the ZeroMQ context last.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CommunicationContract.Exceptions;
using CommunicationContract.Model;
using Communicator;
using Communicator.Model.Commands;
using Newtonsoft.Json.Linq;
using Xunit;
using ZeroMQ;

namespace OfficeIntegration.Tests
{
    /// <summary>
    /// The communicator client over real ZeroMQ sockets against a peer that plays the communicator.
    /// One class, so its tests run one after another: the client's publisher always binds 23251.
    /// Other classes that bind the communicator ports join the same collection.
    /// </summary>
    [Collection("ZeroMQ ports")]
    public class CommunicatorClientTests
    {
        /// <summary>
        /// Port of the peer's notification publisher; the client is pointed at it through its
        /// connection configuration.
        /// </summary>
        private const int PeerPort = 23260;

        [Fact]
        public void Commands_go_out_as_camelCase_json()
        {
            using (var peer = new Peer())
            using (var client = peer.ConnectClient())
            {
                // Each call must produce exactly one command, read in call order; property names
                // are camelCase, and some command names differ from the method name, such as
                // subscribeOnStatusUpdate.
                client.GetContact("alice@example.com");
                peer.Expect(@"{""command"":""getContact"",""email"":""alice@example.com""}");
                client.SubscribeOnContactUpdates(new[] { "alice@example.com", "bob@example.com" });
                peer.Expect(@"{""command"":""subscribeOnStatusUpdate"",""emails"":[""alice@example.com"",""bob@example.com""]}");
                client.CallPhoneNumber("+4930123");
                peer.Expect(@"{""command"":""callByPhone"",""phone"":""+4930123""}");
                client.VideoCall("bob@example.com");
                peer.Expect(@"{""command"":""videoCall"",""email"":""bob@example.com""}");
                client.SubscribeOnCommunicatorConfiguration();
                peer.Expect(@"{""command"":""subscribeOnConfiguration""}");
            }
        }

        [Fact]
        public void Notifications_complete_me_getContact_and_health()
        {
            using (var peer = new Peer())
            using (var client = peer.ConnectClient())
            {
                // Me returns a pending task that completes only when the matching notification
                // arrives on the peer's publisher.
                var me = client.Me();
                peer.Expect(@"{""command"":""me""}");
                peer.Send(@"{""notification"":""me"",""statusCode"":""Ok"",""contact"":{""email"":""me@example.com"",
                    ""presence"":{""status"":""Online"",""message"":""here""},""capabilities"":[""Chat"",""Audio""]}}");
                var self = Result(me);
                Assert.Equal("me@example.com", self.Email);
                Assert.Equal("Online", self.Presence.Status);
                // Capabilities are parsed from their string names into the Capability enum,
                // keeping their order.
                Assert.Equal(new[] { Capability.Chat, Capability.Audio }, self.Capabilities);

                // The request carries a capitalised address and the reply a lower-case one, yet
                // the task completes, so replies are matched to requests regardless of case.
                var alice = client.GetContact("Alice@example.com");
                peer.Expect(@"{""command"":""getContact"",""email"":""Alice@example.com""}");
                peer.Send(@"{""notification"":""getContact"",""statusCode"":""Ok"",""contact"":{""email"":""alice@example.com"",
                    ""presence"":{""status"":""Busy"",""message"":""""},""capabilities"":[""Video""]}}");
                Assert.Equal("Busy", Result(alice).Presence.Status);

                var health = client.IsCommunicatorConnected();
                peer.Expect(@"{""command"":""health""}");
                peer.Send(@"{""notification"":""health"",""statusCode"":""Ok""}");
                Assert.True(Result(health));
            }
        }

        [Fact]
        public void GetContact_not_found_fails_with_ContactNotFoundException()
        {
            using (var peer = new Peer())
            using (var client = peer.ConnectClient())
            {
                var nobody = client.GetContact("nobody@example.com");
                peer.Expect(@"{""command"":""getContact"",""email"":""nobody@example.com""}");
                // A ContactNotFound status faults the pending task instead of completing it with a
                // contact.
                peer.Send(@"{""notification"":""getContact"",""statusCode"":""ContactNotFound"",""contact"":{""email"":""nobody@example.com""}}");
                var error = Assert.Throws<AggregateException>(() => nobody.Wait(5000));
                // Wait wraps the fault in AggregateException; the inner exception carries the
                // requested address.
                Assert.Equal("nobody@example.com", Assert.IsType<ContactNotFoundException>(error.InnerException).Uri);
            }
        }

        [Fact]
        public void No_answer_times_out()
        {
            using (var peer = new Peer())
            using (var client = peer.ConnectClient())
            {
                // Nothing is sent back: Me faults with TimeoutException, while the health check
                // completes with false instead of faulting.
                var me = client.Me();
                var health = client.IsCommunicatorConnected();
                var error = Assert.Throws<AggregateException>(() => me.Wait(5000));
                Assert.IsType<TimeoutException>(error.InnerException);
                Assert.False(Result(health));
            }
        }

        [Fact]
        public void Connect_binds_the_publisher_port_once_its_holder_lets_go()
        {
            using (var holder = new ZContext())
            using (var peer = new Peer())
            {
                var busy = new ZSocket(holder, ZSocketType.PUB);
                // A separate publisher holds the client's fixed port first and releases it after
                // 300 ms, so Connect must keep trying until its own bind succeeds.
                Assert.True(busy.Bind("tcp://127.0.0.1:23251", out var error), $"bind: {error}");
                Task.Delay(300).ContinueWith(_ => busy.Dispose());
                var client = peer.ConnectClient();
                client.Chat("alice@example.com");
                // The command arriving shows that the client ended up bound and publishing.
                peer.Expect(@"{""command"":""chat"",""email"":""alice@example.com""}");
            }
        }

        [Fact]
        public void Dispose_lets_the_send_loop_end_before_the_socket_goes()
        {
            // Uses the publisher alone, with a fresh keypair and no peer reading its output.
            var publisher = new Communicator.Publisher.Publisher();
            Z85.CurveKeypair(out var publicKey, out var secretKey);
            publisher.Start(23251, publicKey, secretKey);
            // Queues many commands so the send loop is still busy when Dispose runs.
            for (var i = 0; i < 20000; i++)
            {
                publisher.SendCommand(new HealthCommand());
            }

            publisher.Dispose();
            // Reads the private send-loop task by its field name; renaming that field makes this
            // reflection lookup fail.
            var loop = (Task)publisher.GetType().GetField("publishMessageTask", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(publisher);
            Assert.Equal(TaskStatus.Canceled, loop.Status); // ended by cancellation, not by a send on a disposed socket
        }

        private static T Result<T>(Task<T> task)
        {
            // Bounds every wait at 5 s so a missing notification fails the test rather than
            // hanging it.
            Assert.True(task.Wait(5000), "no result within 5 s");
            return task.Result;
        }

        /// <summary>Plays the communicator: publishes notifications as CURVE server, subscribes to the client's commands.</summary>
        private sealed class Peer : IDisposable
        {
            /// <summary>
            /// One context owns every peer socket and is disposed only after all of them.
            /// </summary>
            private readonly ZContext context = new ZContext();
            private readonly ZSocket publisher;
            /// <summary>
            /// One keypair serves both peer sockets: its public half is the server key the client
            /// must be given and the client key the subscriber presents.
            /// </summary>
            private readonly byte[] publicKey, secretKey;
            private ZSocket subscriber;
            private CommunicatorClient client;

            public Peer()
            {
                Z85.CurveKeypair(out publicKey, out secretKey);
                // As CURVE server, the publisher accepts only connections that know its public
                // key.
                publisher = new ZSocket(context, ZSocketType.PUB) { CurvePublicKey = publicKey, CurveSecretKey = secretKey, CurveServer = true };
                Assert.True(publisher.Bind($"tcp://127.0.0.1:{PeerPort}", out var error), $"bind: {error}");
            }

            public CommunicatorClient ConnectClient()
            {
                // A fresh publisher for each client; the 500 ms timeouts keep the failure tests
                // short.
                client = new CommunicatorClient(new Communicator.Publisher.Publisher(), new CommunicatorClientConfiguration
                {
                    Connection = new CommunicatorClientConnectionConfiguration
                    {
                        CommunicatorPort = PeerPort,
                        CommunicatorPublicKey = ZContext.Encoding.GetString(publicKey),
                    },
                    Timeouts = new CommunicatorClientTimeoutsConfiguration
                    {
                        GetContactTimeout = TimeSpan.FromMilliseconds(500),
                        HealthCheckTimeout = TimeSpan.FromMilliseconds(500),
                    },
                });
                client.Connect();
                // The client's publisher is expected on its fixed port, which is why tests binding
                // that port share one collection.
                Assert.Equal(23251, client.Endpoint.Port);

                subscriber = new ZSocket(context, ZSocketType.SUB)
                {
                    ReceiveTimeout = TimeSpan.FromSeconds(5),
                    CurvePublicKey = publicKey,
                    CurveSecretKey = secretKey,
                    CurveServerKey = ZContext.Encoding.GetBytes(client.Endpoint.PublicKey),
                };
                Assert.True(subscriber.Connect($"tcp://127.0.0.1:{client.Endpoint.Port}", out var error), $"connect: {error}");
                // An empty filter, so every command the client publishes is received.
                subscriber.SubscribeAll();
                Thread.Sleep(500); // both subscriptions settle before anything is published
                return client;
            }

            public void Expect(string json)
            {
                var message = new ZMessage();
                // Blocks for up to the 5 s receive timeout; no command within that time fails the
                // assertion with the socket error.
                Assert.True(subscriber.ReceiveMessage(ref message, ZSocketFlags.None, out var error), $"no command: {error}");
                var received = message.PopString();
                // Compares parsed JSON, so key order and whitespace in the expected text do not
                // matter.
                Assert.True(JToken.DeepEquals(JObject.Parse(json), JObject.Parse(received)), $"expected {json}, got {received}");
            }

            /// <summary>
            /// Sends the notification as one frame on the CURVE-server publisher.
            /// </summary>
            public void Send(string json) => publisher.SendFrame(new ZFrame(json));

            /// <summary>
            /// The client goes first so it stops using its sockets, then the peer's sockets, then
            /// the context, which ZeroMQ cannot terminate while sockets made from it are still
            /// open.
            /// </summary>
            public void Dispose()
            {
                client?.Dispose();
                subscriber?.Dispose();
                publisher.Dispose();
                context.Dispose();
            }
        }
    }
}
