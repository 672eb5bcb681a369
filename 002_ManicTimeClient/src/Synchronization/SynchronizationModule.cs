/*
 * Registers the timeline synchronization types with Autofac. SingleInstance types share one
 * instance per container, so state such as the scheduler's timer or the changer's lock is common
 * to every consumer, while the other types get a new instance per dependency. Both startup
 * services register as IStartupService, and Autofac keeps both registrations, so a collection of
 * startup services resolves each one.
 */
using Autofac;
using ManicTime.Client.Storage.Synchronization;
using Oblatix.ManicTime.Shared.StartupServices;

namespace ManicTime.Client.Synchronization
{
    public class SynchronizationModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TimelineSynchronizationFactory>().SingleInstance();
            builder.RegisterType<LocalTimelineSynchronizationDatabase>();
            builder.RegisterType<TimelineSynchronizationService>();
            builder.RegisterType<ServerSynchronizationService>().SingleInstance();
            builder.RegisterType<ServerSynchronizationScheduler>().SingleInstance();

            builder.RegisterType<LocalTimelineSynchronizationDatabase>().As<ILocalTimelineSynchronizationDatabase>();
            builder.RegisterType<WebRemoteTimelineSynchronizationDatabase>().As<IRemoteTimelineSynchronizationDatabase>();

            builder.RegisterType<TimelineMasterAndReplicaChanger>().SingleInstance();
            builder.RegisterType<TimelineMasterAndReplicaChangeService>().As<IStartupService>().SingleInstance();
            builder.RegisterType<ServerSynchronizationStartupService>().As<IStartupService>().SingleInstance();
        }
    }
}
