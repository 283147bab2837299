using Autofac;
using LanlaTra;
using LanlaTra.AspNet;
using LanlaTra.AspNet.Framework.Pipeline;
using Xunit;

namespace Telrario.Agent.NetFramework.Tests.AspNet
{
    /// <summary>
    /// The start TelrarioHttpModule.Init makes: TelrarioHostBuilder.InitializeOnce builds the
    /// container from the module's own Configure (its registries) and resolves the JalsaTixHost,
    /// which hands each HttpApplication its pipeline hooks.
    /// </summary>
    public class AspNetStartTests
    {
        [Fact]
        public void ModuleStartBuildsTheHostThroughTheRealContainer()
        {
            var outcome = TelrarioHostBuilder.InitializeOnce<JalsaTixHost>(new HttpModuleRegistrations().ConfigureContainer, _ => { });

            Assert.True(outcome.InitializationAttempted);
            Assert.IsType<JalsaTixHost>(outcome.Host);
            // Each HttpApplication gets its own pipeline hooks from the host.
            Assert.IsType<AspNetPipelineHooks>(outcome.Host.CreateHooks());
        }
    }
}
