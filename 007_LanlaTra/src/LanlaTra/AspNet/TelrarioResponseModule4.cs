using Autofac;
using LanlaTra.AspNet.WebModule;

namespace LanlaTra.AspNet
{
    /// <summary>
    /// Response module for the CLR 4 runtime.
    /// </summary>
    public class TelrarioResponseModule4 : BaseTelrarioResponseModule
    {
        public TelrarioResponseModule4()
        { }
        protected override void Configure(ContainerBuilder builder)
        {
            // The host is built once per process by whichever of the two modules starts first, so
            // the registrations are TelrarioHttpModule's own.
            new HttpModuleRegistrations().Register(builder);
        }

        private sealed class HttpModuleRegistrations : TelrarioHttpModule
        {
            public void Register(ContainerBuilder builder) => Configure(builder);
        }
    }
}
