/*
 * Command named getContact that carries one email address, set once in the constructor.
 */
namespace Communicator.Model.Commands
{
  internal class GetContactCommand : CommunicatorCommand
  {
    public GetContactCommand(string email)
    {
      Email = email;
    }

    public override string Command
    {
      get { return "getContact"; }
    }

    public string Email { get; }
  }
}
