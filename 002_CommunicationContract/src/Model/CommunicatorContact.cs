/*
 * Mutable contact record holding an email, the current presence, and the capabilities the contact
 * supports.
 */
namespace CommunicationContract.Model
{
    public class CommunicatorContact
    {
        public string Email { get; set; }
        public Presence Presence { get; set; }
        public Capability[] Capabilities { get; set; }
    }
}
