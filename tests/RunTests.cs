/*
 * Runs the whole server under mono against an in-test communicator that uses the real ports. It
 * binds a CURVE publisher on 23250 and stores its public key in CommunicatorConnectionSettings. It
 * then subscribes to the server on 23251 once the server has written its own key to
 * IntegrationConnectionSettings. The tests check what the server writes to the registry
 * (DefaultIMApp, PreviousImProvider, ProcessId, UpAndRunning) and its log. The server is ended
 * either by publishing communicationStopped or by no longer answering health pings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using OfficeIntegrationServer;
using OfficeIntegrationServer.IntegrationManager.Installation;
using Xunit;
using ZeroMQ;

namespace OfficeIntegration.Tests
{
    /// <summary>
    /// Runs the server from its start, in a process as a user does, against a peer that plays the communicator
    /// on its real ports, with the keys exchanged through the registry.
    /// </summary>
    [Collection("ZeroMQ ports")]
    public class RunTests
    {
        /// <summary>
        /// Per-user provider subkey. The server writes ProcessId and UpAndRunning here, and both
        /// connection keys live here.
        /// </summary>
        private const string ProviderKey = @"Software\IM Providers\DesktopCommunicator";

        /// <summary>
        /// 10052 as a Linux process reports it (modulo 256).
        /// </summary>
        private const int CommunicatorDownExitCode = 10052 & 0xFF;

        /// <summary>
        /// Starting makes the server the default provider, with OtherIM saved as previous and the
        /// server's process id recorded. communicationStopped makes it exit with the
        /// communicator-down code and leave UpAndRunning at 0.
        /// </summary>
        [Fact]
        public void RunBecomesTheProviderAndEndsWhenTheCommunicatorStops()
        {
            using (var communicator = new Communicator())
            {
                var run = communicator.StartServer();
                Assert.Equal("DesktopCommunicator", RegistrationTests.Get(Registry.CurrentUser, @"Software\IM Providers", "DefaultIMApp"));
                Assert.Equal("OtherIM", RegistrationTests.Get(Registry.CurrentUser, @"Software\IM Providers", "PreviousImProvider"));
                Assert.Equal(communicator.ServerProcessId, RegistrationTests.Get(Registry.CurrentUser, ProviderKey, "ProcessId"));

                communicator.Send(@"{""notification"":""communicationStopped""}");

                Assert.True(run.Wait(10000));
                // 10052 & 0xFF is 68, because 10052 = 39 × 256 + 68, and 68 is what the process
                // reports.
                Assert.Equal(CommunicatorDownExitCode, run.Result);
                Assert.Equal(0, RegistrationTests.Get(Registry.CurrentUser, ProviderKey, "UpAndRunning"));
            }
        }

        [Fact]
        public void MonitoringKeepsAnsweredPingsUpAppliesLoggingAndStopsOnFailedPings()
        {
            using (var communicator = new Communicator())
            {
                var run = communicator.StartServer();
                // The server must act on a configuration notification while it runs. The log check
                // shows detailed logging mapped to the Trace level.
                communicator.Send(@"{""notification"":""configuration"",""detailedLogging"":true}");
                // ServerLog holds only text written since StartServer, so a line left by an
                // earlier run cannot satisfy this wait.
                Assert.True(SpinWait.SpinUntil(() => communicator.ServerLog.Contains("Applying log level Trace"), 5000));

                // Counts only pings after the logging change. With the 300 ms interval set in the
                // constructor, three more pings take about a second, and the server must still be
                // running after them.
                var pings = communicator.Pings;
                Assert.True(SpinWait.SpinUntil(() => communicator.Pings >= pings + 3, 10000));
                Assert.False(run.IsCompleted);

                // Without health answers the server's pings fail, and after enough failures it
                // exits with the communicator-down code.
                communicator.AnswerPings = false;
                Assert.True(run.Wait(10000));
                Assert.Equal(CommunicatorDownExitCode, run.Result);
            }
        }

        /// <summary>
        /// Binds the communicator's publisher as CURVE server, stores its key where the server reads
        /// it, and answers the server's commands on a thread of its own.
        /// </summary>
        private sealed class Communicator : IDisposable
        {
            /// <summary>
            /// One context serves both the publisher and the subscriber on the Answer thread. It is
            /// disposed last.
            /// </summary>
            private readonly ZContext context = new ZContext();
            private readonly ZSocket publisher;
            private readonly CancellationTokenSource stop = new CancellationTokenSource();
            /// <summary>
            /// Answered health pings. Answer increments this with Interlocked and Pings reads it
            /// with Volatile.
            /// </summary>
            private int pings;
            private Task<int> run;
            /// <summary>
            /// Log file length at server start, used by ServerLog to skip older text.
            /// </summary>
            private int logStart;

            public Communicator()
            {
                // Per-user install comes first. OtherIM is then set as default so the server's
                // takeover has a provider to save as previous.
                RegistrationTests.PrepareMachine(CommunicatorInstallationKind.PerUser);
                Assert.Equal(0, RegistrationTests.Start("/install"));
                RegistrationTests.Set(Registry.CurrentUser, @"Software\IM Providers", "DefaultIMApp", "OtherIM");
                // TimeSpan text for a 300 ms ping interval, read from the monitor's subkey.
                RegistrationTests.Set(Registry.CurrentUser, ProviderKey + @"\CommunicatorStateMonitor", "CommunicatorPingInterval", "00:00:00.300");
                using (var provider = Registry.CurrentUser.CreateSubKey(ProviderKey))
                {
                    // Removes the integration key of an earlier run, so Answer waits for the key
                    // this server writes instead of connecting with a stale one.
                    provider.DeleteValue("IntegrationConnectionSettings", false);
                }

                // The keys are Z85 text bytes, which is why the public key is stored in the
                // registry as a string.
                Z85.CurveKeypair(out var publicKey, out var secretKey);
                publisher = new ZSocket(context, ZSocketType.PUB) { CurvePublicKey = publicKey, CurveSecretKey = secretKey, CurveServer = true };
                // The publisher is bound before the server starts, so the server finds it when it
                // reads the key.
                Assert.True(publisher.Bind("tcp://127.0.0.1:23250", out var error), $"bind: {error}");
                RegistrationTests.Set(Registry.CurrentUser, ProviderKey, "CommunicatorConnectionSettings", ZContext.Encoding.GetString(publicKey));
                // Answer loops until stop is cancelled, so it gets a dedicated long-running
                // thread.
                Task.Factory.StartNew(() => Answer(publicKey, secretKey), TaskCreationOptions.LongRunning);
            }

            /// <summary>
            /// When false, Answer keeps receiving but no longer replies to health messages.
            /// </summary>
            public bool AnswerPings { get; set; } = true;

            public int Pings => Volatile.Read(ref pings);

            public int ServerProcessId { get; private set; }

            /// <summary>
            /// What the server logged since it was started.
            /// </summary>
            public string ServerLog => File.Exists(LogPath) ? File.ReadAllText(LogPath).Substring(logStart) : string.Empty;

            private static string LogPath => Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "logs", "OfficeIntegrationServer.log");

            /// <summary>
            /// Starts the server with no arguments and turns its exit into a task. It then waits up
            /// to 20 s for UpAndRunning to become 2 or for the process to end. The second assert
            /// separates an early exit from a timeout.
            /// </summary>
            public Task<int> StartServer()
            {
                logStart = ServerLog.Length;
                var server = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(Program).Assembly.Location}\"") { UseShellExecute = false });
                ServerProcessId = server.Id;
                run = Task.Run(() =>
                {
                    server.WaitForExit();
                    return server.ExitCode;
                });
                // Get returns a boxed int or null. 2.Equals is false for null and true only for a
                // boxed 2.
                Assert.True(SpinWait.SpinUntil(() => 2.Equals(RegistrationTests.Get(Registry.CurrentUser, ProviderKey, "UpAndRunning")) || run.IsCompleted, 20000), "not up");
                Assert.False(run.IsCompleted, "server ended");
                return run;
            }

            public void Send(string json)
            {
                publisher.SendFrame(new ZFrame(json));
            }

            /// <summary>
            /// If the server still runs, it is stopped with communicationStopped and given 10 s to
            /// exit. Then the Answer loop is cancelled and the sockets and context are released.
            /// The monitor subkey is removed so the 300 ms interval does not carry into later runs.
            /// </summary>
            public void Dispose()
            {
                if (run?.IsCompleted == false)
                {
                    Send(@"{""notification"":""communicationStopped""}");
                    run.Wait(10000);
                }

                stop.Cancel();
                publisher.Dispose();
                context.Dispose();
                using (var provider = Registry.CurrentUser.CreateSubKey(ProviderKey))
                {
                    provider.DeleteSubKeyTree("CommunicatorStateMonitor", false);
                }
            }

            /// <summary>
            /// Polls every 50 ms for the server's published key, then connects a CURVE client
            /// subscriber to the server's publisher. Until the first message arrives, every 100 ms
            /// receive timeout re-sends communicationStarted, because a publisher drops messages
            /// sent before the server's subscriber is connected. After that it answers only health
            /// messages.
            /// </summary>
            private void Answer(byte[] publicKey, byte[] secretKey)
            {
                string serverKey = null;
                while (!stop.IsCancellationRequested && serverKey == null)
                {
                    Thread.Sleep(50);
                    serverKey = RegistrationTests.Get(Registry.CurrentUser, ProviderKey, "IntegrationConnectionSettings") as string;
                }

                using (var subscriber = new ZSocket(context, ZSocketType.SUB) { ReceiveTimeout = TimeSpan.FromMilliseconds(100), CurvePublicKey = publicKey, CurveSecretKey = secretKey })
                {
                    // If stop comes before the key appears, serverKey stays null and an empty key
                    // is used.
                    subscriber.CurveServerKey = ZContext.Encoding.GetBytes(serverKey ?? string.Empty);
                    subscriber.Connect("tcp://127.0.0.1:23251", out _);
                    subscriber.SubscribeAll();
                    var started = false;
                    while (!stop.IsCancellationRequested)
                    {
                        var message = new ZMessage();
                        // Returns false when the 100 ms receive timeout passes with no message.
                        if (!subscriber.ReceiveMessage(ref message, ZSocketFlags.None, out _))
                        {
                            if (!started)
                            {
                                Send(@"{""notification"":""communicationStarted""}");
                            }

                            continue;
                        }

                        started = true;
                        // Checks for the health field by text instead of parsing the JSON, and
                        // counts only the pings it answers.
                        if (message.PopString().Contains(@"""health""") && AnswerPings)
                        {
                            Interlocked.Increment(ref pings);
                            Send(@"{""notification"":""health"",""statusCode"":""Ok""}");
                        }
                    }
                }
            }
        }
    }
}
