// Stands in for Outlook, which loads the IM provider as a COM server and calls it through the UC
// interfaces, and for the registry that Windows and an Office installation leave (`setup`).
// Running, it starts the provider's LocalServer32 exe with -Embedding inside this process (there
// is no COM across processes here), gets its class object from the ole32 stand-in that the server
// loaded, creates the integration object and runs typed commands against it.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Office.Uc;
using Microsoft.Win32;

namespace OutlookStandIn
{
    internal class LookupCallback : _IContactsAndGroupsCallback
    {
        public void OnLookup(ContactManager source, object lookupResult, AsynchronousOperation op) =>
            Console.WriteLine($"OnLookup: status={op?.StatusCode} succeeded={op?.IsSucceeded}");
    }

    internal static class Program
    {
        private const string OutlookInstallKey = @"Software\Microsoft\Office\16.0\Outlook\InstallRoot";
        private const string OfficeFolder = "/opt/office/root/Office16/";
        private const string TypeLibKey = @"TypeLib\{B9AA1F11-F480-4054-A84E-B5D9277E40A8}\1.0\0";
        private const string StopEventName = "OutlookIntegrationServer_{E5B12CAD-3A89-4EDE-9B97-7B1BE28B2E7E}_Stop";
        private static readonly Guid IID_IClassFactory = new Guid("00000001-0000-0000-C000-000000000046");

        private delegate int CoGetClassObjectFn(ref Guid clsid, uint context, IntPtr serverInfo, ref Guid iid, out IntPtr result);
        private delegate int CreateInstanceFn(IntPtr self, IntPtr outer, ref Guid riid, out IntPtr result);

        [DllImport("libdl.so.2")] private static extern IntPtr dlopen(string file, int mode);
        [DllImport("libdl.so.2")] private static extern IntPtr dlsym(IntPtr handle, string name);
        [DllImport("libdl.so.2")] private static extern IntPtr dlerror();

        private static UCOfficeIntegration integration;
        private static Client client;
        private static ContactSubscription subscription;
        private static readonly System.Collections.Generic.List<Contact> subscribed = new System.Collections.Generic.List<Contact>();
        private static volatile bool shutdownReceived;
        private static int serverExitCode = int.MinValue;
        private static Thread serverThread;

        private static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "setup")
                return Setup(args.Skip(1).FirstOrDefault());
            if (args.Length > 0)
            {
                Console.WriteLine("usage: outlook setup [remove-outlook] | outlook (then commands on stdin)");
                return 2;
            }
            return Run();
        }

        // ------------------------------------------------------------ setup

        private static int Setup(string option)
        {
            if (option == "remove-outlook")
            {
                Registry.LocalMachine.DeleteSubKeyTree(OutlookInstallKey, false);
                Console.WriteLine($@"removed HKLM\{OutlookInstallKey}");
                return 0;
            }
            if (option != null)
            {
                Console.WriteLine($"unknown setup option {option}");
                return 2;
            }
            Registry.CurrentUser.CreateSubKey(@"Software\Classes").Dispose();
            Console.WriteLine(@"created HKCU\Software\Classes");
            Registry.LocalMachine.CreateSubKey(@"Software\Classes").Dispose();
            Console.WriteLine(@"created HKLM\Software\Classes");
            using (var key = Registry.LocalMachine.CreateSubKey(OutlookInstallKey))
                key.SetValue("Path", OfficeFolder);
            Console.WriteLine($@"HKLM\{OutlookInstallKey} Path = {OfficeFolder}");
            foreach (var platform in new[] { "win32", "win64" })
            {
                var path = OfficeFolder + "OfficeUc.tlb";
                using (var key = Registry.ClassesRoot.CreateSubKey(TypeLibKey + @"\" + platform))
                    key.SetValue(null, path);
                Console.WriteLine($@"HKCR\{TypeLibKey}\{platform} (default) = {path}");
            }
            return 0;
        }

        // ------------------------------------------------------------ running

        private static int Run()
        {
            string app, guid, exe;
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\IM Providers"))
                app = key?.GetValue("DefaultIMApp") as string;
            if (string.IsNullOrEmpty(app)) return Fail(@"no DefaultIMApp under HKCU\Software\IM Providers");
            using (var key = Registry.LocalMachine.OpenSubKey(@"Software\IM Providers\" + app))
                guid = key?.GetValue("GUID") as string;
            if (guid == null) return Fail($@"no GUID under HKLM\Software\IM Providers\{app}");
            exe = ReadDefault(Registry.CurrentUser, guid) ?? ReadDefault(Registry.LocalMachine, guid);
            if (exe == null) return Fail($@"no LocalServer32 for {guid} under HKCU or HKLM Software\Classes\CLSID");
            Console.WriteLine($"IM provider {app}, class {guid}, server {exe}");

            // Microsoft.Office.Uc is loaded from this folder before the server, so both sides bind to
            // one copy of the interface types; the server's other dependencies come from its folder.
            var serverDir = Path.GetDirectoryName(Path.GetFullPath(exe));
            Console.WriteLine($"interfaces from {typeof(UCOfficeIntegration).Assembly.Location}");
            // Real COM starts the LocalServer32 exe as a process of its own when Outlook asks for
            // the class. Here the exe's entry point runs on a background thread of this process,
            // so the server's exit code is what its Main returns, and an exception it throws is
            // caught below instead of ending a separate process.
            serverThread = new Thread(() =>
            {
                try
                {
                    var entry = Assembly.LoadFrom(exe).EntryPoint;
                    serverExitCode = (int)entry.Invoke(null, new object[] { new[] { "-Embedding" } });
                }
                catch (Exception e)
                {
                    Console.WriteLine($"server thread failed: {(e as TargetInvocationException)?.InnerException ?? e}");
                    serverExitCode = -1;
                }
            }) { IsBackground = true, Name = "server" };
            serverThread.Start();
            Console.WriteLine("server started with -Embedding");

            // The same file the server loads, so there is one class table.
            var libraryPath = Path.Combine(serverDir, "libole32.so");
            var library = dlopen(libraryPath, 2 /* RTLD_NOW */);
            if (library == IntPtr.Zero) return Fail($"dlopen {libraryPath}: {Marshal.PtrToStringAnsi(dlerror())}");
            var coGetClassObject = Marshal.GetDelegateForFunctionPointer<CoGetClassObjectFn>(dlsym(library, "CoGetClassObject"));

            var clsid = new Guid(guid);
            var iid = IID_IClassFactory;
            IntPtr classObject = IntPtr.Zero;
            int hr = 0, upAndRunning = 0;
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < deadline && serverThread.IsAlive)
            {
                // Class object first: the server registers it after resetting UpAndRunning, so a
                // 2 read afterwards is this run's.
                if (classObject == IntPtr.Zero)
                    hr = coGetClassObject(ref clsid, 4 /* CLSCTX_LOCAL_SERVER */, IntPtr.Zero, ref iid, out classObject);
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\IM Providers\" + app))
                    upAndRunning = key?.GetValue("UpAndRunning") is int v ? v : 0;
                if (classObject != IntPtr.Zero && upAndRunning == 2) break;
                Thread.Sleep(200);
            }
            if (!serverThread.IsAlive)
            {
                Console.WriteLine($"server exited with {serverExitCode}");
                return 1;
            }
            if (classObject == IntPtr.Zero || upAndRunning != 2)
                return Fail($"server not ready in 30 s: CoGetClassObject 0x{hr:X8}, UpAndRunning {upAndRunning}");
            Console.WriteLine($"UpAndRunning = 2; CoGetClassObject -> 0x{hr:X8}, class object 0x{classObject.ToInt64():X}");

            integration = CreateIntegration(classObject);
            Marshal.Release(classObject);
            if (integration == null) return Quit(1);
            integration.OnShuttingDown += () =>
            {
                shutdownReceived = true;
                Console.WriteLine("OnShuttingDown received");
            };
            Console.WriteLine("ready: auth, features, client, contact, lookup, subscribe, unsubscribe, chat, call, video, start, quit");

            string line;
            while ((line = Console.ReadLine()) != null) // EOF counts as quit
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                try { Execute(words[0], words.Skip(1).ToArray()); }
                catch (Exception e) { Console.WriteLine($"error: {e.GetType().Name}: {e.Message}"); }
            }
            return Quit(0);
        }

        private static string ReadDefault(RegistryKey root, string guid)
        {
            using (var key = root.OpenSubKey($@"Software\Classes\CLSID\{guid}\LocalServer32"))
                return key?.GetValue(null) as string;
        }

        // CreateInstance through COM's vtable (slot 3, after QueryInterface, AddRef, Release); the
        // CCW hands back the managed object for the pointer it returns.
        private static UCOfficeIntegration CreateIntegration(IntPtr classObject)
        {
            var vtable = Marshal.ReadIntPtr(classObject);
            var createInstance = Marshal.GetDelegateForFunctionPointer<CreateInstanceFn>(Marshal.ReadIntPtr(vtable, 3 * IntPtr.Size));
            var riid = typeof(IUCOfficeIntegration).GUID; // Outlook asks for its interface
            var hr = createInstance(classObject, IntPtr.Zero, ref riid, out var pointer);
            Console.WriteLine($"CreateInstance(IID_IUCOfficeIntegration) -> 0x{hr:X8}, object 0x{pointer.ToInt64():X}");
            if (hr != 0 || pointer == IntPtr.Zero) return null;
            var obj = Marshal.GetObjectForIUnknown(pointer);
            Marshal.Release(pointer);
            var copies = AppDomain.CurrentDomain.GetAssemblies().Count(a => a.GetName().Name == "Microsoft.Office.Uc");
            Console.WriteLine($"object is {obj.GetType().FullName} from {obj.GetType().Assembly.GetName().Name}; Microsoft.Office.Uc loaded {copies}x");
            if (obj is UCOfficeIntegration result) return result;
            Console.WriteLine("the object is no Microsoft.Office.Uc.UCOfficeIntegration of this process's assembly");
            return null;
        }

        private static int Quit(int code)
        {
            Console.WriteLine("signalling the server's stop event");
            using (var stop = new EventWaitHandle(false, EventResetMode.AutoReset, StopEventName))
                stop.Set();
            if (!serverThread.Join(TimeSpan.FromSeconds(15)))
                return Fail("server did not end in 15 s");
            Console.WriteLine(shutdownReceived ? "OnShuttingDown was received" : "OnShuttingDown was not received");
            Console.WriteLine($"server exited with {serverExitCode}");
            return code;
        }

        private static int Fail(string message)
        {
            Console.WriteLine(message);
            return 1;
        }

        // ------------------------------------------------------------ commands

        private static void Execute(string command, string[] args)
        {
            switch (command)
            {
                case "auth":
                    Console.WriteLine(integration.GetAuthenticationInfo(args.FirstOrDefault()) ?? "(null)");
                    break;
                case "features":
                    Console.WriteLine(integration.GetSupportedFeatures(args.FirstOrDefault()));
                    break;
                case "client":
                    var c = Client();
                    Console.WriteLine($"State = {c.State}");
                    Console.WriteLine($"Uri = {c.Uri}");
                    Console.WriteLine($"Self.Contact.Uri = {c.Self?.Contact?.Uri}");
                    if (c is ILyncClient lync)
                        Console.WriteLine($"Type = {(int)lync.Type}, Capabilities = {(int)lync.Capabilities}");
                    break;
                case "contact":
                    var contact = Client().ContactManager.GetContactByUri(args[0]);
                    if (contact == null) { Console.WriteLine("(no contact)"); break; }
                    Console.WriteLine($"Uri = {contact.Uri}");
                    foreach (var type in new[] {
                        ContactInformationType.contactInformationType_Availability,
                        ContactInformationType.contactInformationType_Activity,
                        ContactInformationType.contactInformationType_ContactType,
                        ContactInformationType.contactInformationType_ContactCapabilities,
                        ContactInformationType.contactInformationType_ContactCapabilitiesMessage,
                        ContactInformationType.contactInformationType_ContactCapabilitiesDetails,
                        ContactInformationType.contactInformationType_DisplayName })
                        PrintInformation(contact, type);
                    break;
                case "lookup":
                    var operation = Client().ContactManager.Lookup(args[0], new LookupCallback(), "state");
                    Console.WriteLine($"operation: status={operation?.StatusCode} completed={operation?.IsCompleted} succeeded={operation?.IsSucceeded}");
                    break;
                case "subscribe":
                    var manager = Client().ContactManager;
                    subscription = subscription ?? manager.CreateSubscription();
                    foreach (var uri in args)
                    {
                        var added = manager.GetContactByUri(uri);
                        if (added == null) { Console.WriteLine($"{uri}: (no contact)"); continue; }
                        added.OnContactInformationChanged += OnChanged;
                        subscribed.Add(added);
                        subscription.AddContact(added);
                        Console.WriteLine($"added {added.Uri}");
                    }
                    subscription.Subscribe(default(ContactSubscriptionRefreshRate), new[] {
                        ContactInformationType.contactInformationType_Availability,
                        ContactInformationType.contactInformationType_Activity });
                    Console.WriteLine($"subscribed: {string.Join(", ", subscription.Contacts.Select(x => x.Uri))}");
                    break;
                case "unsubscribe":
                    if (subscription == null) { Console.WriteLine("no subscription"); break; }
                    subscription.Unsubscribe();
                    Console.WriteLine("unsubscribed");
                    break;
                case "chat": Start(AutomationModalities.automationModality_InstantMessage, string.Join(" ", args)); break;
                case "call": Start(AutomationModalities.automationModality_Audio, string.Join(" ", args)); break;
                case "video": Start(AutomationModalities.automationModality_Video, string.Join(" ", args)); break;
                case "start": Start((AutomationModalities)int.Parse(args[0]), string.Join(" ", args.Skip(1))); break;
                default:
                    Console.WriteLine($"unknown command {command}");
                    break;
            }
        }

        private static Client Client() =>
            client = client ?? (Client)integration.GetInterface("15.0.0.0", OIInterface.Client);

        private static void Start(AutomationModalities modes, string uri)
        {
            var automation = (Automation)integration.GetInterface("15.0.0.0", OIInterface.Automation);
            var window = automation.StartConversation(modes, new[] { uri }, new AutomationModalitySettings[0], new object[0]);
            Console.WriteLine($"StartConversation({(int)modes}, {uri}) returned {(window == null ? "null" : "a window")}");
        }

        private static void PrintInformation(Contact contact, ContactInformationType type)
        {
            var name = type.ToString().Replace("contactInformationType_", "");
            try
            {
                var value = contact.GetContactInformation(type);
                Console.WriteLine($"{name} = {Describe(type, value)}");
            }
            catch (Exception e)
            {
                Console.WriteLine($"{name}: {e.GetType().Name}: {e.Message}");
            }
        }

        private static string Describe(ContactInformationType type, object value)
        {
            if (value == null) return "(null)";
            if (value is Enum) return $"{Convert.ToInt64(value)} ({value})";
            if (type == ContactInformationType.contactInformationType_Availability && value is int a)
                return $"{a} ({(ContactAvailability)a})";
            if (value is string) return $"\"{value}\"";
            if (value is IEnumerable items)
                return "[" + string.Join("; ", items.Cast<object>().Select(item => item is PresenceCapability p
                    ? $"Type={p.Type} Availability={p.Availability} CanCapture={p.CanCapture} CanRender={p.CanRender}"
                    : item?.ToString() ?? "(null)")) + "]";
            return $"{value} ({value.GetType().Name})";
        }

        private static void OnChanged(Contact source, ContactInformationChangedEventData data)
        {
            var changed = string.Join(",", (data?.ChangedContactInformation ?? new ContactInformationType[0])
                .Select(t => t.ToString().Replace("contactInformationType_", "")));
            object availability = null, activity = null;
            try
            {
                availability = Describe(ContactInformationType.contactInformationType_Availability,
                    source.GetContactInformation(ContactInformationType.contactInformationType_Availability));
                activity = source.GetContactInformation(ContactInformationType.contactInformationType_Activity);
            }
            catch (Exception e) { activity = e.Message; }
            Console.WriteLine($"changed {source.Uri}: {changed} availability={availability} activity={activity}");
        }
    }
}
