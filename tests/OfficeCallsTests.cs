/*
 * Checks the Office-facing layer in two parts. The first covers pure mappings and helpers:
 * communicator presence and capabilities to Office availability, activity and capability flags,
 * and contact information queries. It also covers change notification gated by whether Office is
 * up, automation address and phone extraction, subscriptions, and email and phone recognition. The
 * second builds the program's container with the communicator client replaced by a fake and
 * obtains the integration object through the COM class factory. It then drives sign-in, contact
 * lookup, presence subscription, automation calls and shutdown through that object, checking
 * timing against the fake's recorded call times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using CommunicationContract;
using CommunicationContract.Model;
using Microsoft.Office.Uc;
using OfficeIntegration.Common;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer;
using OfficeIntegrationServer.IntegrationManager.Messages;
using OfficeIntegrationServer.StateMonitoring.Office;
using OfficeIntegrationServer.StateMonitoring.Office.Messages;
using OfficeIntegrationServer.Subscriptions;
using OfficeIntegrationServer.Uc.Automation;
using OfficeIntegrationServer.Uc.Contact;
using OfficeIntegrationServer.Uc.Factory;
using OfficeIntegrationServer.Utils;
using Xunit;
using static OfficeIntegration.Tests.ServerRulesTests;
using Info = Microsoft.Office.Uc.ContactInformationType;

namespace OfficeIntegration.Tests;

/// <summary>
/// The rules beneath Office's calls, then each Office job through the object the class factory
/// builds from the program's container, with the communicator faked at ICommunicatorClient.
/// </summary>
[Collection("DesktopCommunicator key")]
public class OfficeCallsTests
{
    // ContactCapabilities bits: IM 0x1 + desktop sharing 0x10, audio 0x2 + VoIP 0x20,
    // video 0x4 + PC-to-PC video 0x40, audio and video 0x8.
    private const ContactCapabilities Im = (ContactCapabilities)0x11, Audio = (ContactCapabilities)0x22;

    /// <summary>
    /// Statuses in one group share a single availability value and differ only in activity;
    /// statuses outside the table, and null, give 0 and no activity.
    /// </summary>
    [Theory]
    [InlineData("Online", 3500, "Free")]
    [InlineData("Chat", 3500, "Free")]
    [InlineData("Agent_Available", 3500, "Free")]
    [InlineData("Busy", 6500, "Busy")]
    [InlineData("Agent_Busy", 6500, "Busy")]
    [InlineData("OnPhone", 6500, "on-the-phone")]
    [InlineData("Agent_Oncall", 6500, "on-the-phone")]
    [InlineData("InMeeting", 6500, "in-a-meeting")]
    [InlineData("ScreenSharing", 6500, "in-presentation")]
    [InlineData("Dnd", 9500, "DoNotDisturb")]
    [InlineData("OnBreak", 12500, "BeRightBack")]
    [InlineData("Away", 15500, "Away")]
    [InlineData("NotAvailable", 15500, "Inactive")]
    [InlineData("OutSick", 15500, "out-of-office")]
    [InlineData("Vacationing", 15500, "out-of-office")]
    [InlineData("OffWork", 15500, "off-work")]
    [InlineData("Offline", 18500, "Offline")]
    [InlineData("Unknown", 0, null)]
    [InlineData("Sleeping", 0, null)]
    [InlineData(null, 0, null)]
    public void PresenceMapsToOfficeAvailabilityAndActivity(string status, int availability, string activity)
    {
        // Availability is cast to int so each row compares the raw number and the activity string
        // as one tuple.
        var presence = new Presence { Status = status }.BuildOfficePresence();
        Assert.Equal((availability, activity), ((int)presence.Availability, presence.Activity));
    }

    /// <summary>
    /// Audio and video together also set 0x8: 0x22 | 0x44 | 0x8 = 0x6E, and adding chat's 0x11
    /// gives 0x7F; capabilities with no Office counterpart contribute nothing.
    /// </summary>
    [Theory]
    [InlineData(new[] { Capability.Chat }, 0x11)]
    [InlineData(new[] { Capability.Audio }, 0x22)]
    [InlineData(new[] { Capability.Video }, 0x44)]
    [InlineData(new[] { Capability.Video, Capability.Audio }, 0x6E)]
    [InlineData(new[] { Capability.Chat, Capability.Audio, Capability.Video }, 0x7F)]
    [InlineData(new[] { Capability.Presence, Capability.Email }, 0)]
    public void CapabilitiesMapToOfficeFlags(Capability[] capabilities, int expected)
    {
        Assert.Equal((ContactCapabilities)expected, capabilities.ToOfficeContactCapabilities());
    }

    [Fact]
    public void ContactInformationFollowsCapabilitiesAndPresence()
    {
        // A contact with zero capabilities is treated as unknown: non-contact type, no ID and no
        // capability details.
        var known = NewContact("a@x.com", Im | Audio, new OfficeState(), new MessageBus());
        var unknown = NewContact("b@x.com", 0, new OfficeState(), new MessageBus());
        known.Presence = new OfficeContactPresence(ContactAvailability.ucAvailabilityBusy, "Busy");

        Assert.Equal(ContactType.ucContactType_CONTACT, Get(known, "ContactType"));
        Assert.Equal(ContactType.ucContactType_NONCONTACT, Get(unknown, "ContactType"));
        Assert.Equal(new[] { "a@x.com" }, (string[])Get(known, "ContactID"));
        Assert.Empty((string[])Get(unknown, "ContactID"));
        Assert.Equal("Chat, Audio calls", Get(known, "ContactCapabilitiesMessage"));
        var details = (PresenceCapability[])Get(known, "ContactCapabilitiesDetails");
        // Each detail carries the contact's current availability, Busy here, and can render only
        // if its capability bit is set; video is listed even when the contact lacks it.
        Assert.Equal(new[] { "capabilityType_InstantMessaging 6500 True", "capabilityType_Audio 6500 True", "capabilityType_Video 0 False" },
            details.Select(d => $"{d.Type} {d.Availability} {d.CanRender}"));
        Assert.Empty((PresenceCapability[])Get(unknown, "ContactCapabilitiesDetails"));
        // An information type outside the handled set throws instead of returning null.
        Assert.Throws<NotImplementedException>(() => known.GetContactInformation((Info)999));
    }

    [Fact]
    public void PresenceChangeIsReportedOnlyWhileOfficeIsUp()
    {
        var state = new OfficeState { OfficeUp = false };
        var bus = new MessageBus();
        // Collects failure messages published on the same bus the contact uses.
        var failed = Listen<OfficeNotificationFailedMessage>(bus);
        var contact = NewContact("a@x.com", Im, state, bus);
        var changes = new List<string>();
        contact.OnContactInformationChanged += (source, data) => changes.Add(string.Join(",", data.ChangedContactInformation.Select(i => i.ToString().Replace("contactInformationType_", ""))));

        // With Office down the presence is still stored, so a query sees it, but no change event
        // is raised.
        contact.Presence = new OfficeContactPresence(ContactAvailability.ucAvailabilityAway, "Away");
        Assert.Empty(changes);
        Assert.Equal(ContactAvailability.ucAvailabilityAway, Get(contact, "Availability"));
        state.OfficeUp = true;
        contact.Presence = new OfficeContactPresence(ContactAvailability.ucAvailabilityFree, "Free");
        // One event per presence change, naming all four affected information types together.
        Assert.Equal("Availability,Title,Activity,Attribution", Assert.Single(changes));

        // A handler that throws COMException must not escape the setter; the failure arrives as
        // one message on the bus instead.
        contact.OnContactInformationChanged += (source, data) => throw new COMException("Office stopped listening");
        contact.Presence = new OfficeContactPresence(ContactAvailability.ucAvailabilityBusy, "Busy");
        Assert.Equal(1, failed.Count);
    }

    [Fact]
    public void AutomationTakesContextBeforeUris()
    {
        var helper = new AutomationContextHelper();
        var sip = new[] { AutomationModalitySettings.SipUri, AutomationModalitySettings.SipUri };
        var context = new object[] { "ctx@x.com", "tel:+1 (555) 010-2030" };
        var uris = new[] { "uri@x.com", "tel:555-0199" };

        // Context data is consulted before the URIs, and phone numbers are reduced to digits with
        // a leading plus, so the spaced, bracketed context number becomes +15550102030.
        Assert.Equal("ctx@x.com", helper.GetEmail(sip, context, uris));
        Assert.Equal("+15550102030", helper.GetPhoneNumber(sip, context, uris));
        Assert.Equal("uri@x.com", helper.GetEmail(sip, new object[] { "someone" }, uris)); // data shorter than types
        // Without context data the phone number comes from the URIs with tel: and the dash
        // removed; null settings and context also fall back to the URIs, and no phone URI yields
        // null.
        Assert.Equal("5550199", helper.GetPhoneNumber(sip, new object[0], uris));
        Assert.Equal("uri@x.com", helper.GetEmail(null, null, uris));
        Assert.Null(helper.GetPhoneNumber(new AutomationModalitySettings[0], new object[0], new[] { "uri@x.com" }));
    }

    [Fact]
    public void SubscriptionKeepsKnownContactsAndAppliesUpdates()
    {
        var fake = new FakeCommunicator();
        var state = new OfficeState();
        var bus = new MessageBus();
        var known = NewContact("a@x.com", Im, state, bus);
        var subscription = new Subscription(null, fake);
        // Besides the known contact, a case-variant duplicate, a contact with zero capabilities
        // and null are offered; only the known contact is kept.
        foreach (var contact in new[] { known, NewContact("A@X.com", Im, state, bus), NewContact("u@x.com", 0, state, bus), null })
        {
            subscription.AddContact(contact);
        }

        Assert.Same(known, Assert.Single(subscription.Contacts));
        // Subscribing registers the subscription itself as the communicator's contact listener.
        subscription.Subscribe(default(ContactSubscriptionRefreshRate), new Info[0]);
        Assert.Same(subscription, fake.ContactListener);

        ((ICommunicatorNotificationsListener)subscription).Consume(new[] { Update("A@x.com", "Busy"), Update("other@x.com", "Away") });
        // The update matched the known contact despite differing case, and the update for an
        // address outside the subscription was ignored without error.
        Assert.Equal(ContactAvailability.ucAvailabilityBusy, Get(known, "Availability"));

        subscription.Unsubscribe();
        // Unsubscribing leaves a subscribe with an empty address list as the last recorded call,
        // and clears the listener.
        Assert.Equal("Subscribe ", fake.Calls.Last().Call);
        Assert.Null(fake.ContactListener);
    }

    /// <summary>
    /// Only plain addresses count: a sip: scheme, a domain without a dot, a space, a second @ and
    /// null are all rejected.
    /// </summary>
    [Theory]
    [InlineData("a@x.com", true)]
    [InlineData("first.last@mail.example.org", true)]
    [InlineData("sip:a@x.com", false)]
    [InlineData("a@x", false)]
    [InlineData("a b@x.com", false)]
    [InlineData("a@b@x.com", false)]
    [InlineData(null, false)]
    public void EmailRecognition(string value, bool isEmail)
    {
        Assert.Equal(isEmail, EmailUtils.IsEmail(value));
    }

    /// <summary>
    /// The tel: prefix is removed in any case and separators such as spaces, brackets, dots,
    /// slashes and dashes are stripped, keeping a leading plus; two digits, a sip: scheme or
    /// letters are rejected.
    /// </summary>
    [Theory]
    [InlineData("tel:+1 (555) 010-2030", "+15550102030")]
    [InlineData("TEL:555.010/2030", "5550102030")]
    [InlineData("123", "123")]
    [InlineData("12", null)]
    [InlineData("sip:+15550102", null)]
    [InlineData("555-CALL-NOW", null)]
    [InlineData(null, null)]
    public void PhoneNumberRecognitionAndNormalization(string value, string normalized)
    {
        Assert.Equal(normalized != null, PhoneNumberUtils.IsPhoneNumber(value));
        // Normalization is checked only for values that are accepted as phone numbers.
        if (normalized != null)
        {
            Assert.Equal(normalized, PhoneNumberUtils.NormalizePhoneNumber(value));
        }
    }

    [Fact]
    public void JobIntegrationObject()
    {
        using (var server = new Server(typeof(IUCOfficeIntegration).GUID)) // as Outlook asks
        {
            var office = server.Integration;
            // Authentication info is returned only for the first version string; another version
            // gets null.
            Assert.Equal("<authenticationinfo>", office.GetAuthenticationInfo("15.0.0.0"));
            Assert.Null(office.GetAuthenticationInfo("16.0.0.0"));
            Assert.Equal(OIFeature.oiFeature_Client | OIFeature.oiFeature_Automation, office.GetSupportedFeatures("15.0.0.0"));
            // The client and automation interfaces are both obtained from the one integration
            // object.
            Assert.IsAssignableFrom<LyncClient>(office.GetInterface("15.0.0.0", OIInterface.Client));
            Assert.IsAssignableFrom<Microsoft.Office.Uc.Automation>(office.GetInterface("15.0.0.0", OIInterface.Automation));
        }
    }

    [Fact]
    public void JobClientSignIn()
    {
        using (var server = new Server())
        {
            // One queued timeout makes the first Me call fail; the client retries and signs in, so
            // Me is called twice.
            server.Fake.MeFailures.Enqueue(new TimeoutException());
            var client = server.Client();
            Assert.Equal(ClientState.ucClientStateSignedIn, client.State);
            Assert.Equal("me@x.com", client.Self.Contact.Uri);
            Assert.Equal(2, server.Fake.Count("Me"));

            // A failure other than a timeout leaves the client uninitialized rather than signed
            // in.
            server.Fake.MeFailures.Enqueue(new InvalidOperationException("no self contact"));
            Assert.Equal(ClientState.ucClientStateUninitialized, server.Client().State);
        }
    }

    [Fact]
    public void JobContactByUri()
    {
        using (var server = new Server())
        {
            // Registers a known address with the fake, together with the capabilities it reports
            // for it.
            server.Fake.Contacts["known@x.com"] = new[] { Capability.Chat, Capability.Audio };
            var contacts = server.Client().ContactManager;

            var known = contacts.GetContactByUri("Known@x.com");
            Assert.Equal(ContactType.ucContactType_CONTACT, Get(known, "ContactType"));
            Assert.Same(known, contacts.GetContactByUri("known@X.COM")); // cached, ignoring case
            // Both lookups together caused only one GetContact call to the communicator.
            Assert.Equal(1, server.Fake.Count("GetContact"));
            // An unknown address still yields a contact object, of non-contact type; a tel: URI
            // yields no contact at all.
            Assert.Equal(ContactType.ucContactType_NONCONTACT, Get(contacts.GetContactByUri("nobody@x.com"), "ContactType"));
            Assert.Null(contacts.GetContactByUri("tel:+15550102030"));
        }
    }

    [Fact]
    public void JobLookupWithCallback()
    {
        using (var server = new Server())
        {
            server.Fake.Contacts["known@x.com"] = new[] { Capability.Chat };
            var contacts = server.Client().ContactManager;
            var callback = new LookupCallback();

            // For a known address the returned operation is already completed when Lookup returns.
            Assert.True(contacts.Lookup("known@x.com", callback, null).IsCompleted);
            contacts.Lookup("nobody@x.com", callback, null);
            contacts.Lookup("not a uri", callback, null);
            // Results reach the callback in call order; an unknown address and a string that is
            // not a URI both fail.
            Assert.Equal(new[] { true, false, false }, callback.Operations.Select(o => o.IsSucceeded));
            Assert.Same(contacts, callback.Source);
        }
    }

    [Fact]
    public void JobPresenceSubscription()
    {
        using (var server = new Server())
        {
            server.Fake.Contacts["a@x.com"] = new[] { Capability.Chat };
            server.Fake.Contacts["b@x.com"] = new[] { Capability.Audio };
            var contacts = server.Client().ContactManager;
            var a = contacts.GetContactByUri("a@x.com");
            var subscription = contacts.CreateSubscription();
            subscription.AddContact(a);
            subscription.AddContact(contacts.GetContactByUri("b@x.com"));

            // The fake's clock in milliseconds, used to measure how long the subscribe was held
            // back.
            var start = server.Fake.Now;
            subscription.Subscribe(default(ContactSubscriptionRefreshRate), new Info[0]);
            // The subscribe goes out later rather than during the call, so the test polls for up
            // to 10 s.
            Assert.True(SpinWait.SpinUntil(() => server.Fake.Count("Subscribe") == 1, 10000));
            var sent = server.Fake.Calls.Single(c => c.Call.StartsWith("Subscribe"));
            // Both contacts go out in one subscribe, in the order they were added.
            Assert.Equal("Subscribe a@x.com,b@x.com", sent.Call);
            // At least 1800 ms pass between Subscribe and the call reaching the communicator.
            Assert.True(sent.At - start >= 1800, $"sent after {sent.At - start} ms");

            var changes = 0;
            a.OnContactInformationChanged += (source, data) => changes++;
            // Updates arrive through the listener the fake received when the subscribe was sent;
            // one update raises one change event.
            server.Fake.ContactListener.Consume(new[] { Update("a@x.com", "Away") });
            Assert.Equal(1, changes);
            Assert.Equal(ContactAvailability.ucAvailabilityAway, Get(a, "Availability"));
        }
    }

    [Fact]
    public void JobAutomation()
    {
        using (var server = new Server())
        {
            var automation = (Microsoft.Office.Uc.Automation)server.Integration.GetInterface("15.0.0.0", OIInterface.Automation);
            var start = server.Fake.Now;
            // Local helper that casts the mode number to the enum and passes empty settings and
            // context, so only the URIs decide the target.
            void Start(int modes, params string[] uris) => automation.StartConversation((AutomationModalities)modes, uris, new AutomationModalitySettings[0], new object[0]);
            // A URI that is neither an address nor a phone number produces no call, which is why
            // five starts yield four calls.
            Start(2, "nobody");
            Start(1, "a@x.com");
            // With a phone URI present, this start becomes a phone call to the normalized number
            // instead of a call to the address.
            Start(2, "a@x.com", "tel:+1 555 0102");
            Start(2, "b@x.com");
            Start(4, "c@x.com");

            // Calls are made later rather than during StartConversation; the short sleep after the
            // wait lets a fifth, unexpected call show up.
            Assert.True(SpinWait.SpinUntil(() => server.Fake.Calls.Count == 4, 5000));
            Thread.Sleep(100);
            // ToDictionary throws on a repeated call text, so a duplicate call fails the test
            // here.
            var calls = server.Fake.Calls.ToDictionary(c => c.Call, c => c.At - start);
            Assert.Equal(new[] { "CallContact b@x.com", "CallPhoneNumber +15550102", "Chat a@x.com", "VideoCall c@x.com" }, calls.Keys.OrderBy(c => c));
            // Every call is made at least 250 ms after the starts began.
            Assert.All(calls, c => Assert.True(c.Value >= 250, $"{c.Key} after {c.Value} ms"));
        }
    }

    [Fact]
    public void JobShutdown()
    {
        using (var server = new Server())
        {
            var shuttingDown = 0;
            // A stop request published to every bus reaches the integration object, which raises
            // OnShuttingDown once.
            server.Integration.OnShuttingDown += () => shuttingDown++;
            MessageBus.PublishWide(new StopRequestedMessage());
            Assert.Equal(1, shuttingDown);

            var state = server.Container.Resolve<IOfficeState>();
            Assert.True(state.OfficeUp);
            // When a handler throws COMException during shutdown, the integration marks Office as
            // no longer up.
            server.Integration.OnShuttingDown += () => throw new COMException("Office's message pump has stopped");
            MessageBus.PublishWide(new StopRequestedMessage());
            Assert.False(state.OfficeUp);
        }
    }

    /// <summary>
    /// Builds a notification contact carrying only an address and a presence status.
    /// </summary>
    private static CommunicatorContact Update(string email, string status) =>
        new CommunicatorContact { Email = email, Presence = new Presence { Status = status } };

    /// <summary>
    /// Turns a short name into the Office information type by its full enum member name, so a
    /// misspelled name throws here.
    /// </summary>
    private static object Get(Contact contact, string information) =>
        contact.GetContactInformation((Info)Enum.Parse(typeof(Info), "contactInformationType_" + information));

    /// <summary>
    /// The contact manager gets null for its first three arguments; the state and bus are shared
    /// with the contact.
    /// </summary>
    private static OfficeContact NewContact(string uri, ContactCapabilities capabilities, IOfficeState state, MessageBus bus) =>
        new OfficeContact(uri, new OfficeContactManager(null, null, null, bus, state), state, bus) { Capabilities = capabilities };

    /// <summary>
    /// Settable Office state, up by default, so a test can switch it.
    /// </summary>
    private sealed class OfficeState : IOfficeState
    {
        public bool OfficeUp { get; set; } = true;
    }

    /// <summary>
    /// Records the source and every operation passed to the lookup callback, in order.
    /// </summary>
    private sealed class LookupCallback : _IContactsAndGroupsCallback
    {
        public readonly List<AsynchronousOperation> Operations = new List<AsynchronousOperation>();

        public ContactManager Source { get; private set; }

        public void OnLookup(ContactManager source, object lookupResult, AsynchronousOperation asyncOperation)
        {
            Source = source;
            Operations.Add(asyncOperation);
        }
    }

    /// <summary>The program's container, the fake named as the real client, the object Office gets.</summary>
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// The fake is handed to the container as the communicator client instance.
        /// </summary>
        public readonly FakeCommunicator Fake = new FakeCommunicator();
        /// <summary>
        /// Container with the message bus and task runner factory registered, as the program's
        /// components expect.
        /// </summary>
        public readonly IWindsorContainer Container = new WindsorContainer().AddMessageBus().AddTaskRunnerFactory();
        public readonly UCOfficeIntegration Integration;

        public Server(Guid? iid = null)
        {
            // The fake is registered before the integration components, under the client's
            // component name.
            Container.Register(Component.For<ICommunicatorClient>().Instance(Fake).Named("Communicator.CommunicatorClient"));
            Container.AddOfficeIntegration();
            using (new ProviderKey()) // the configuration is built while the factory resolves
            {
                // Sets the communicator provider key for as long as the factory is resolving.
                ProviderKey.Set(ProviderKey.Communicator, "dummy-communicator-key");
                var riid = iid ?? new Guid("00000000-0000-0000-C000-000000000046"); // IUnknown
                // No outer object is passed, so the instance is not aggregated; 0 is the success
                // result the test requires.
                Assert.Equal(0, new OfficeIntegrationFactory(Container).CreateInstance(IntPtr.Zero, ref riid, out var pointer));
                Integration = (UCOfficeIntegration)Marshal.GetObjectForIUnknown(pointer);
                // The managed wrapper holds its own reference, so the reference returned by the
                // factory is released here.
                Marshal.Release(pointer);
            }
        }

        /// <summary>
        /// Each call asks the integration object for the client interface again.
        /// </summary>
        public LyncClient Client() => (LyncClient)Integration.GetInterface("15.0.0.0", OIInterface.Client);

        /// <summary>
        /// Disposes the container together with the components it created.
        /// </summary>
        public void Dispose() => Container.Dispose();
    }
}
