using Autofac;
using LanlaTra.Owin.Product.Protect;

namespace LanlaTra.Owin.Registries
{
    /// <summary>
    /// Protect under OWIN: the protect step of TelrarioOwinMiddleware.
    /// </summary>
    public class OwinProtectRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ProtectAnalysisMiddleware>().As<IProtectAnalysisMiddleware>();
        }
    }
}
