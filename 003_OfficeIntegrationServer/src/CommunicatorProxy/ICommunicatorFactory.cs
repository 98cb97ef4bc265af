/*
 * Contract for obtaining an ICommunicatorClient, with disposal of the factory required through
 * IDisposable.
 */
using System;
using CommunicationContract;

namespace OfficeIntegrationServer.CommunicatorProxy
{
    public interface ICommunicatorFactory : IDisposable
    {
        ICommunicatorClient Create();
    }
}
