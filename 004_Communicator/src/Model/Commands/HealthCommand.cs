/*
 * Command named health that carries no data beyond its name.
 */
namespace Communicator.Model.Commands
{
  internal class HealthCommand : CommunicatorCommand
  {
    public override string Command
    {
      get { return "health"; }
    }
  }
}
