/*
 * Command named me that carries no data beyond its name.
 */
namespace Communicator.Model.Commands
{
  internal class MeCommand : CommunicatorCommand
  {
    public override string Command
    {
      get { return "me"; }
    }
  }
}
