/*
 * The signed-in user's Self object as Office sees it. It wraps one contact given at construction
 * and exposes it through Contact. SelfFactory builds it from the contact manager's Me result, and
 * OfficeClient.SignIn stores it as the client's Self and reads Contact.Uri for the client's Uri.
 * PhotoDisplayed and IsInResiliencyMode are fixed values that never change. ComSourceInterfaces
 * registers _ISelfEvents, so COM clients can attach to the phone and resiliency events.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;
using AccessPermission = Microsoft.Office.Uc.AccessPermission;
using AsynchronousOperation = Microsoft.Office.Uc.AsynchronousOperation;
using CustomAvailabilityState = Microsoft.Office.Uc.CustomAvailabilityState;
using ISelf = Microsoft.Office.Uc.ISelf;
using PublishableContactInformationType = Microsoft.Office.Uc.PublishableContactInformationType;
using SettingItemTypeInternal = Microsoft.Office.Uc.SettingItemTypeInternal;
using _ISelfEvents_OnPhonesChangedEventHandler = Microsoft.Office.Uc._ISelfEvents_OnPhonesChangedEventHandler;
using _ISelfEvents_OnResiliencyModeChangedEventHandler = Microsoft.Office.Uc._ISelfEvents_OnResiliencyModeChangedEventHandler;

namespace OfficeIntegrationServer.Uc.Client
{
    [ComVisible(true)]
    [ComSourceInterfaces(typeof(Microsoft.Office.Uc._ISelfEvents))]
    public class OfficeSelf : Microsoft.Office.Uc.Self, ISelf
    {
        /// <summary>
        /// The contact is stored as given, with no null check. A null contact would make
        /// OfficeClient.SignIn throw when it reads Contact.Uri, and SignIn would report that as a
        /// Failed operation.
        /// </summary>
        public OfficeSelf(Microsoft.Office.Uc.Contact self)
        {
            this.Contact = self;
        }

        public event _ISelfEvents_OnPhonesChangedEventHandler OnPhonesChanged;
        public event _ISelfEvents_OnResiliencyModeChangedEventHandler OnResiliencyModeChanged;

        /// <summary>
        /// Get-only: set once in the constructor, so a Self always refers to the same contact for
        /// its whole life.
        /// </summary>
        public Microsoft.Office.Uc.Contact Contact { get; }
        public Phone[] Phones => throw new LoggedNotImplementedException();
        public AccessPermission[] Permissions => throw new LoggedNotImplementedException();
        /// <summary>
        /// A constant false on every read.
        /// </summary>
        public bool PhotoDisplayed => false;
        public ContactEndpoint TestCallEndpoint => throw new LoggedNotImplementedException();
        /// <summary>
        /// A constant true on every read; nothing in the class can change it.
        /// </summary>
        public bool IsInResiliencyMode => true;

        public AsynchronousOperation PublishContactInformation(PublishableContactInformationType[] publishablePresenceItemTypes,
            object[] publishablePresenceItemValues, [IUnknownConstant] object selfCallback, object state) =>
            throw new LoggedNotImplementedException();

        public Phone CreatePhone(ContactEndpointType phoneType, string phoneUri, bool toBePublished = true) =>
            throw new LoggedNotImplementedException();

        public bool CanSetPhone(ContactEndpointType phoneType) => throw new LoggedNotImplementedException();

        public AsynchronousOperation SetPhones(Phone[] phones, [IUnknownConstant] object selfCallback,
            object state) => throw new LoggedNotImplementedException();

        public CustomAvailabilityState[] GetPublishableCustomAvailabilityStates(int localeId = 0) =>
            throw new LoggedNotImplementedException();

        public AsynchronousOperation SetPhone(ContactEndpointType phoneType, string phoneUri, bool toBePublished = true,
            [IUnknownConstant] object selfCallback = null, object state = null) =>
            throw new LoggedNotImplementedException();

        public AsynchronousOperation RemovePhone(ContactEndpointType phoneType, [IUnknownConstant] object selfCallback,
            object state) =>
            throw new LoggedNotImplementedException();

        public Phone GetPhone(ContactEndpointType phoneType) => throw new LoggedNotImplementedException();

        public object GetSettingInternal(SettingItemTypeInternal settingItem) => throw new LoggedNotImplementedException();
    }
}
