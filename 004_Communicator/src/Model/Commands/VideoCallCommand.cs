/*
 * Command named videoCall that carries one email address given at construction.
 */
namespace Communicator.Model.Commands
{
  internal class VideoCallCommand : CommunicatorCommand
  {
    public VideoCallCommand(string email)
    {
      Email = email;
    }

    public override string Command
    {
      get { return "videoCall"; }
    }

    public string Email { get; }
  }
}
