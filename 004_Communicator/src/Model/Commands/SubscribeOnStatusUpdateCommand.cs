/*
 * Command named subscribeOnStatusUpdate that holds an email array stored as passed, so later
 * changes by the caller show through.
 */
namespace Communicator.Model.Commands
{
  internal class SubscribeOnStatusUpdateCommand : CommunicatorCommand
  {
    public SubscribeOnStatusUpdateCommand(string[] emails)
    {
      Emails = emails;
    }

    public override string Command
    {
      get { return "subscribeOnStatusUpdate"; }
    }

    public string[] Emails { get;}
  }
}
