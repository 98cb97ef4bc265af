/*
 * Availability states; Unknown comes first, so it has the value zero and is the default of an
 * unset FreeBusyStatus.
 */
namespace CommunicationContract.Model
{
    public enum FreeBusyStatus
    {
        Unknown,
        Online,
        Away,
        Busy,
        OnPhone,
        Offline,
        NotAvailable,
        Chat,
        ScreenSharing,
        InMeeting,
        Dnd,
        OnBreak,
        OutSick,
        Vacationing,
        OffWork,
        Agent_Available,
        Agent_Busy,
        Agent_Oncall
    }
}
