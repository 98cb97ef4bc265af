/*
 * Command named chat that carries one email address given at construction.
 */
namespace Communicator.Model.Commands
{
  internal class ChatCommand : CommunicatorCommand
  {
    public ChatCommand(string email)
    {
      Email = email;
    }

    public override string Command
    {
      get { return "chat"; }
    }

    public string Email { get; }
  }
}
