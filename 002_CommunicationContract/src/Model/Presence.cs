/*
 * Presence of a contact, given as free-text status and message strings.
 */
namespace CommunicationContract.Model
{
    public class Presence
    {
        public string Message { get; set; }
        public string Status { get; set; }
    }
}
