/*
 * Command named callByPhone that carries one phone string, set once in the constructor.
 */
namespace Communicator.Model.Commands
{
  internal class CallByPhoneCommand : CommunicatorCommand
  {
    public CallByPhoneCommand(string phone)
    {
      Phone = phone;
    }

    public override string Command
    {
     get { return "callByPhone"; }
    }

    public string Phone { get; }
  }
}
