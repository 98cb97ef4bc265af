/*
 * Registers the communicator client and its publisher in a Castle Windsor container as singletons,
 * so every resolve shares one client and one publisher.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using CommunicationContract;
using Communicator.Publisher;

namespace Communicator
{
    public static class WindsorContainerExtensions
    {
        public static IWindsorContainer AddCommunicator(this IWindsorContainer container)
        {
            // Exposed under both the interface and the concrete type. Its constructor also needs a
            // CommunicatorClientConfiguration, which this method does not register.
            container.Register(
                Component.For<ICommunicatorClient, CommunicatorClient>().ImplementedBy<CommunicatorClient>().LifestyleSingleton()
            );
            container.Register(
                Component.For<IPublisher>().ImplementedBy<Publisher.Publisher>().LifestyleSingleton()
            );
            return container;
        }
    }
}
