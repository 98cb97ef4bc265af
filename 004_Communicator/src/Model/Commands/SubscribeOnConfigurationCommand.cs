/*
 * Command named subscribeOnConfiguration that carries no data beyond its name.
 */
namespace Communicator.Model.Commands
{
  internal class SubscribeOnConfigurationCommand : CommunicatorCommand
  {
    public override string Command
    {
      get { return "subscribeOnConfiguration"; }
    }
  }
}
