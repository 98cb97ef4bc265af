/*
 * Registers the shared messaging and task-runner services in a Castle Windsor container. Each
 * method returns the container so calls can chain, as in
 * container.AddMessageBus().AddTaskRunnerFactory().
 */
namespace OfficeIntegration.Common
{
    using Castle.MicroKernel.Registration;
    using Castle.Windsor;

    using OfficeIntegration.Common.Messaging;
    using OfficeIntegration.Common.TaskRunner;

    public static class WindsorContainerExtensions
    {
        /// <summary>
        /// One bus per container, shared by every component that takes it.
        /// </summary>
        public static IWindsorContainer AddMessageBus(this IWindsorContainer container)
        {
            container.Register(Component.For<MessageBus>().LifestyleSingleton());
            return container;
        }

        public static IWindsorContainer AddTaskRunnerFactory(this IWindsorContainer container)
        {
            // Registered as a singleton, so every component gets the same factory.
            container.Register(Component.For<TaskRunnerFactory>().LifestyleSingleton());
            return container;
        }
    }
}
