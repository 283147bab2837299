using Autofac;
using LanlaTra.AspNet;

namespace Telrario.Agent.NetFramework.Tests.AspNet
{
    /// <summary>
    /// TelrarioHttpModule's container registrations, as its Init hands them to the host builder.
    /// </summary>
    internal sealed class HttpModuleRegistrations : TelrarioHttpModule
    {
        public void ConfigureContainer(ContainerBuilder builder) => Configure(builder);
    }
}
