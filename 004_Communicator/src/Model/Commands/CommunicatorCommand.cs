/*
 * Base for commands; its internal constructor keeps all subclasses inside this assembly.
 */
namespace Communicator.Model.Commands
{
  public abstract class CommunicatorCommand
  {
    internal CommunicatorCommand()
    {
    }

    public abstract string Command { get; }
  }
}
