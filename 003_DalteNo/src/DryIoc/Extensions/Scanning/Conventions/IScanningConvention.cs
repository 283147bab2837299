
namespace DalteNo.DryIoc.Extensions.Scanning.Conventions
{
    /// <summary>
    /// Implementation should hold one or more scanning rules which will be evaluated and applied to matching services.
    /// By using our framework it will be simple, type safe and convenience way to maintaining various DI configuration.
    /// </summary>
    /// <seealso cref="DalteNo.DryIoc.Extensions.Scanning.IServiceFactoryResolver" />
    public interface IScanningConvention
    {
        /// <summary>
        /// Applies scanning convention based on its scanning rules to the container (with proper lazy registration).
        /// Service factory set is assumed to initially contain service factories e.g. from reflection scanner.
        /// This method can alter set e.g. adding factory to produce a specified type instead of service, or changing
        /// lifestyle.
        /// </summary>
        /// <param name="typeSet">Input set with all types discovered by scanner.</param>
        /// <param name="serviceFactorySet">Set of service factories that will be registered.</param>
        void Apply(TypeSet typeSet, ServiceFactorySet serviceFactorySet);
    }
}
