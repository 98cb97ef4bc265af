/*
 * Registers the office-integration server's components in a Castle Windsor container with one
 * extension call. It maps the server's interfaces to implementations and exposes each sub-section
 * of one OfficeIntegrationConfiguration as its own component. Every request for
 * ICommunicatorClient goes through CommunicatorFactory. The component named
 * Communicator.CommunicatorClient is not registered here, so it has to be in the container by the
 * time CommunicatorFactory is resolved, or Windsor cannot fill its originalClient argument.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;
using CommunicationContract;
using Communicator;
using Configure;
using Microsoft.Office.Uc;
using OfficeIntegrationServer.CommunicatorProxy;
using OfficeIntegrationServer.Configuration;
using OfficeIntegrationServer.IntegrationManager.Installation;
using OfficeIntegrationServer.LogManager;
using OfficeIntegrationServer.StateMonitoring.Communicator;
using OfficeIntegrationServer.StateMonitoring.Office;
using OfficeIntegrationServer.StateMonitoring.Power;
using OfficeIntegrationServer.Subscriptions;
using OfficeIntegrationServer.Uc;
using OfficeIntegrationServer.Uc.Automation;
using OfficeIntegrationServer.Uc.Cache;
using OfficeIntegrationServer.Uc.Client;
using OfficeIntegrationServer.Uc.Contact;

namespace OfficeIntegrationServer
{
    /// <summary>
    /// Holds no state; it exists so the registration reads as container.AddOfficeIntegration().
    /// </summary>
    public static class WindsorContainerExtensions
    {
        /// <summary>
        /// Registers the server's components as singletons. The configuration is built on first
        /// use, so the registration commands work before the communicator has stored its key. The
        /// communicator's consumers get the proxy chain; only the factory gets the plain client, the
        /// component that Windsor names after its implementation, Communicator.CommunicatorClient.
        /// </summary>
        public static IWindsorContainer AddOfficeIntegration(this IWindsorContainer container)
        {
            // The factory methods run at resolve time, not here, so the order of entries does not
            // matter. The configuration sub-sections all resolve the one singleton
            // OfficeIntegrationConfiguration, so the communicator and proxy settings share it.
            // IsDefault makes "CommunicatorProxy" the ICommunicatorClient that Windsor hands out
            // even if another component also provides that service. A component registered for two
            // services, like OfficeStateMonitor with IOfficeState, is one instance for both.
            // Calling this twice on one container throws, because names such as
            // InstallationManager's would be registered again.
            container.Register(
                Component.For<ImProviderInfo>().Instance(Defaults.ImProviderInfo),
                Component.For<InstallationManager>(),
                Component.For<IConfigurationManager>().ImplementedBy<ConfigurationManager>(),
                Component.For<OfficeIntegrationConfiguration>().UsingFactoryMethod(kernel => kernel.Resolve<IConfigurationManager>().BuildOfficeIntegrationConfiguration()),
                Component.For<CommunicatorClientConfiguration>().UsingFactoryMethod(kernel => kernel.Resolve<OfficeIntegrationConfiguration>().Communicator),
                Component.For<CommunicatorStateMonitorConfiguration>().UsingFactoryMethod(kernel => kernel.Resolve<OfficeIntegrationConfiguration>().CommunicatorStateMonitor),
                Component.For<CommunicatorResilientProxyConfiguration>().UsingFactoryMethod(kernel => kernel.Resolve<OfficeIntegrationConfiguration>().ResilientProxy),
                Component.For<CommunicatorSubscriptionLimitProxyConfiguration>().UsingFactoryMethod(kernel => kernel.Resolve<OfficeIntegrationConfiguration>().SubscriptionLimitProxy),
                Component.For<CommunicatorActionPostponeProxyConfiguration>().UsingFactoryMethod(kernel => kernel.Resolve<OfficeIntegrationConfiguration>().ActionPostponeProxy),
                Component.For<ICommunicatorFactory>().ImplementedBy<CommunicatorFactory>()
                    .DependsOn(Dependency.OnComponent("originalClient", "Communicator.CommunicatorClient")),
                Component.For<ICommunicatorClient>().UsingFactoryMethod(kernel => kernel.Resolve<ICommunicatorFactory>().Create()).Named("CommunicatorProxy").IsDefault(),
                Component.For<IIntegrationLogConfigurationManager>().ImplementedBy<IntegrationLogConfigurationManager>(),
                Component.For<CommunicatorStateMonitor>(),
                Component.For<PowerMonitor>(),
                Component.For<OfficeStateMonitor, IOfficeState>().ImplementedBy<OfficeStateMonitor>(),
                Component.For<OfficeObjectsCache<OfficeContact>>(),
                Component.For<ISubscriptionFactory>().ImplementedBy<SubscriptionFactory>(),
                Component.For<IOfficeContactManager, ContactManager>().ImplementedBy<OfficeContactManager>(),
                Component.For<ConversationManager>().ImplementedBy<OfficeConversationManager>(),
                Component.For<ISelfFactory>().ImplementedBy<SelfFactory>(),
                Component.For<IClientFactory>().ImplementedBy<ClientFactory>(),
                Component.For<IAutomationFactory>().ImplementedBy<AutomationFactory>());
            // Returns the same container so further registrations can be chained.
            return container;
        }
    }
}
