// Stands in for the desktop communicator application: serves contacts, presence and
// conversations from a contacts file over ZeroMQ (notifications out on 23250, commands in from
// 23251, both CURVE-secured), and takes typed commands on standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CommunicationContract.Model;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZeroMQ;

namespace CommunicatorStandIn
{
    internal class Contact
    {
        public string Email { get; set; }
        public bool Me { get; set; }
        public FreeBusyStatus Status { get; set; }
        public string Message { get; set; }
        public Capability[] Capabilities { get; set; } = new Capability[0];

        public object ToJson() => new
        {
            email = Email,
            presence = new { status = Status.ToString(), message = Message ?? "" },
            capabilities = Capabilities.Select(c => c.ToString()),
        };
    }

    internal static class Program
    {
        private const string InstallKey = @"Software\9962f338-b12b-54d0-a4f5-eba7ff612061";
        private const string SettingsKey = @"Software\IM Providers\DesktopCommunicator";
        private const string NotificationEndpoint = "tcp://127.0.0.1:23250";
        private const string CommandEndpoint = "tcp://127.0.0.1:23251";

        private static readonly object sync = new object();
        private static readonly BlockingCollection<string> outbox = new BlockingCollection<string>();
        private static readonly HashSet<string> subscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static List<Contact> contacts;
        private static bool detailedLogging;
        private static volatile bool announcing = true, subscriberConnected;
        private static volatile bool running = true;
        private static byte[] publicKey, secretKey;

        private static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "install")
            {
                using (var key = Registry.CurrentUser.CreateSubKey(InstallKey))
                    key.SetValue("InstallLocation", Path.GetFullPath(args[1]));
                Console.WriteLine($"InstallLocation = {Path.GetFullPath(args[1])}");
                return 0;
            }
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: communicator install <folder> | communicator <contacts.json>");
                return 2;
            }

            contacts = JsonConvert.DeserializeObject<List<Contact>>(File.ReadAllText(args[0]));
            Console.WriteLine($"{contacts.Count} contacts loaded, user {contacts.FirstOrDefault(c => c.Me)?.Email}");

            Z85.CurveKeypair(out publicKey, out secretKey);
            var context = new ZContext();
            var pub = new ZSocket(context, ZSocketType.PUB) { CurvePublicKey = publicKey, CurveSecretKey = secretKey, CurveServer = true };
            if (!pub.Bind(NotificationEndpoint, out var error))
            {
                Console.Error.WriteLine($"cannot bind {NotificationEndpoint}: {error}");
                return 1;
            }
            using (var key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                key.DeleteValue("IntegrationConnectionSettings", false);
                key.SetValue("CommunicatorConnectionSettings", ZContext.Encoding.GetString(publicKey));
            }
            Console.WriteLine($"publishing on {NotificationEndpoint}, key stored; waiting for the server's key");

            var sender = new Thread(() => SendLoop(pub)) { IsBackground = true };
            var receiver = new Thread(() => ReceiveLoop(context)) { IsBackground = true };
            sender.Start();
            receiver.Start();

            string line;
            while ((line = Console.ReadLine()) != null && Typed(line.Trim())) { }
            if (line == null) Thread.Sleep(Timeout.Infinite); // EOF: keep serving until killed

            running = false;
            receiver.Join();
            sender.Join();
            pub.Dispose();
            context.Dispose();
            return 0;
        }

        /// <summary>Owns the PUB socket; also announces communicationStarted every second until a command arrives.</summary>
        private static void SendLoop(ZSocket pub)
        {
            var nextAnnounce = DateTime.MinValue;
            while (running)
            {
                if (announcing && subscriberConnected && DateTime.UtcNow >= nextAnnounce)
                {
                    pub.SendFrame(new ZFrame(JsonConvert.SerializeObject(new { notification = "communicationStarted" })));
                    nextAnnounce = DateTime.UtcNow.AddSeconds(1);
                }
                if (outbox.TryTake(out var text, 200))
                    pub.SendFrame(new ZFrame(text));
            }
        }

        /// <summary>Owns the SUB socket; reconnects when the server stores a new key (a restarted server).</summary>
        private static void ReceiveLoop(ZContext context)
        {
            ZSocket sub = null;
            string serverKey = null;
            var nextCheck = DateTime.MinValue;
            while (running)
            {
                if (DateTime.UtcNow >= nextCheck)
                {
                    nextCheck = DateTime.UtcNow.AddSeconds(1);
                    string key;
                    using (var settings = Registry.CurrentUser.OpenSubKey(SettingsKey))
                        key = settings?.GetValue("IntegrationConnectionSettings") as string;
                    if (!string.IsNullOrEmpty(key) && key != serverKey)
                    {
                        sub?.Dispose();
                        sub = null;
                        serverKey = key;
                        try
                        {
                            sub = new ZSocket(context, ZSocketType.SUB);
                            sub.ReceiveTimeout = TimeSpan.FromMilliseconds(200);
                            sub.CurvePublicKey = publicKey;
                            sub.CurveSecretKey = secretKey;
                            sub.CurveServerKey = ZContext.Encoding.GetBytes(key);
                            sub.Connect(CommandEndpoint, out var connectError);
                            sub.SubscribeAll();
                            Console.WriteLine($"server key found; listening for commands on {CommandEndpoint} {connectError}");
                            announcing = true;
                            subscriberConnected = true;
                        }
                        catch (InvalidOperationException e)
                        {
                            Console.WriteLine($"unusable server key {key}: {e.Message}");
                            sub?.Dispose();
                            sub = null;
                        }
                    }
                }
                if (sub == null)
                {
                    Thread.Sleep(200);
                    continue;
                }
                var message = new ZMessage();
                if (sub.ReceiveMessage(ref message, ZSocketFlags.None, out _))
                {
                    announcing = false;
                    var text = message.PopString();
                    Console.WriteLine($"< {text}");
                    try { Handle(JObject.Parse(text)); }
                    catch (Exception e) { Console.WriteLine($"bad command: {e.Message}"); }
                }
            }
            sub?.Dispose();
        }

        private static void Send(object notification) => outbox.Add(JsonConvert.SerializeObject(notification));

        private static Contact Find(string email) => contacts.FirstOrDefault(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));

        private static void Handle(JObject command)
        {
            var name = (string)command["command"];
            var email = (string)command["email"];
            lock (sync)
            {
                switch (name)
                {
                    case "me":
                        var me = contacts.FirstOrDefault(c => c.Me);
                        Send(me != null
                            ? (object)new { notification = "me", statusCode = "Ok", contact = me.ToJson() }
                            : new { notification = "me", statusCode = "ContactNotFound", errorMessage = "no user in the contacts file" });
                        break;
                    case "getContact":
                        var contact = Find(email);
                        Send(contact != null
                            ? (object)new { notification = name, statusCode = "Ok", contact = contact.ToJson() }
                            : new { notification = name, statusCode = "ContactNotFound", errorMessage = $"{email} not found", contact = new { email } });
                        break;
                    case "health":
                        Send(new { notification = name, statusCode = "Ok" });
                        break;
                    case "subscribeOnStatusUpdate":
                        subscribed.Clear();
                        foreach (var e in command["emails"]?.Values<string>() ?? Enumerable.Empty<string>()) subscribed.Add(e);
                        var known = contacts.Where(c => subscribed.Contains(c.Email)).ToList();
                        Console.WriteLine($"subscribed to {subscribed.Count} contacts, {known.Count} known");
                        if (known.Count > 0) SendStatusUpdate(known);
                        break;
                    case "subscribeOnConfiguration":
                        Send(new { notification = "configuration", statusCode = "Ok", detailedLogging });
                        break;
                    case "chat":
                    case "callByEmail":
                    case "videoCall":
                        var what = name == "chat" ? "chat" : name == "videoCall" ? "video call" : "call";
                        if (Find(email) == null)
                        {
                            Console.WriteLine($"{what} refused: {email} unknown");
                            Send(new { notification = name, email, statusCode = "ContactNotFound", errorMessage = $"{email} not found" });
                            break;
                        }
                        Console.WriteLine($"{what} started with {email}");
                        Send(new { notification = name, email, statusCode = "Ok" });
                        break;
                    case "callByPhone":
                        var phone = (string)command["phone"];
                        Console.WriteLine($"call started with phone number {phone}");
                        Send(new { notification = name, phone, statusCode = "Ok" });
                        break;
                    default:
                        Console.WriteLine($"unknown command {name}");
                        break;
                }
            }
        }

        private static void SendStatusUpdate(IEnumerable<Contact> changed) =>
            Send(new { notification = "statusUpdate", contacts = changed.Select(c => c.ToJson()) });

        /// <summary>Runs one typed command; false ends the program.</summary>
        private static bool Typed(string line)
        {
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            lock (sync)
            {
                switch (words[0])
                {
                    case "presence" when words.Length >= 3:
                        var contact = Find(words[1]);
                        if (contact == null) { Console.WriteLine($"unknown contact {words[1]}"); break; }
                        if (!Enum.TryParse(words[2], true, out FreeBusyStatus status)) { Console.WriteLine($"unknown status {words[2]}"); break; }
                        contact.Status = status;
                        contact.Message = string.Join(" ", words.Skip(3));
                        var pushed = subscribed.Contains(contact.Email);
                        if (pushed) SendStatusUpdate(new[] { contact });
                        Console.WriteLine($"{contact.Email} is now {status} \"{contact.Message}\"{(pushed ? ", statusUpdate sent" : ", not subscribed")}");
                        break;
                    case "logging" when words.Length == 2 && (words[1] == "on" || words[1] == "off"):
                        detailedLogging = words[1] == "on";
                        Send(new { notification = "configuration", statusCode = "Ok", detailedLogging });
                        Console.WriteLine($"detailed logging {words[1]}, configuration sent");
                        break;
                    case "stop":
                        Send(new { notification = "communicationStopped" });
                        Console.WriteLine("communicationStopped sent");
                        break;
                    case "quit":
                        return false;
                    default:
                        Console.WriteLine("commands: presence <email> <Status> [message] | logging on|off | stop | quit");
                        break;
                }
            }
            return true;
        }
    }
}
