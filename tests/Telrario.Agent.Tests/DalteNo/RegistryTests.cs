using System.Linq;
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
    }
}
