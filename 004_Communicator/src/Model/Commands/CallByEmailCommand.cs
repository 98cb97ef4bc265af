/*
 * Command named callByEmail that carries one email address, set once in the constructor.
 */
namespace Communicator.Model.Commands
{
  internal class CallByEmailCommand : CommunicatorCommand
  {
    public CallByEmailCommand(string email)
    {
      Email = email;
    }
    public override string Command
    {
      get { return "callByEmail"; }
    }

    public string Email { get; }
  }
}
