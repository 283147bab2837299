using System;
using System.Linq;
using DalteNo.DryIoc.Extensions;
using DalteNo.Jobs;
using DalteNo.Processing;
using DalteNo.Registries;
using DryIoc;
using Xunit;

namespace Telrario.Agent.Tests.DalteNo
{
    public class RegistryTests
    {
        [Fact]
        public void Common_jobs_registry_provides_its_jobs_through_the_container()
        {
            var container = new Container();

            new CommonJobsRegistry().Register(container);

            Assert.IsType<UptimeJob>(container.ResolveMany<IBackgroundJob>().Single());
        }

        [Fact]
        public void Every_DalteNo_registry_resolves_each_service_it_registers_to_its_real_class()
        {
            var registries = typeof(WrapperRegistry).Assembly.GetTypes()
                .Where(t => t.Namespace != null && t.Namespace.StartsWith("DalteNo") && !t.IsAbstract
                            && typeof(IContainerRegistry).IsAssignableFrom(t))
                .ToList();
            Assert.Contains(typeof(WrapperRegistry), registries);

            foreach (var registryType in registries)
            {
                var container = new Container();
                ((IContainerRegistry)Activator.CreateInstance(registryType)).Register(container);

                var registrations = container.GetServiceRegistrations().ToList();
                Assert.NotEmpty(registrations);
                foreach (var registration in registrations)
                {
                    var resolved = container.ResolveMany(registration.ServiceType, null).ToList();
                    Assert.Contains(resolved, service => service.GetType() == registration.ImplementationType);
                }
            }
        }

        [Fact]
        public void An_added_registry_is_listed_once_among_the_applied_registries()
        {
            var container = new Container();

            container.AddRegistry<CommonJobsRegistry>();

            Assert.Equal(new[] { typeof(CommonJobsRegistry) }, container.GetAppliedRegistries());
        }
    }
}
