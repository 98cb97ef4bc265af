/*
 * Kinds of communication a contact supports, as listed in CommunicatorContact.Capabilities.
 */
namespace CommunicationContract.Model
{
    public enum Capability
    {
        Presence,
        Audio,
        Video,
        Chat,
        Email,
    }
}
