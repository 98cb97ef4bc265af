using Communicator.Model.Commands;
using System;

namespace Communicator
{
  /// <summary>
  /// Sends commands out; disposing it ends the sending side.
  /// </summary>
  public interface IPublisher : IDisposable
  {
    //in start we will setup the connection and pass all the keys
    void Start(int port, byte[] publicKey, byte[] secretKey);

    //send a command to the communicator
    void SendCommand(CommunicatorCommand command);
  }
}
