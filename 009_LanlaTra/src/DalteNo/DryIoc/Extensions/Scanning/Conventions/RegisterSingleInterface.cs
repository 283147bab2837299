using System.Linq;
using System.Reflection;

namespace DalteNo.DryIoc.Extensions.Scanning.Conventions
{
    /// <summary>
    /// An implementation of the IScanningConvention that matches a
    /// resolving type based off the single interface on the derived type.
    /// </summary>
    public class RegisterSingleInterface : IScanningConvention
    {
        /// <summary>
        /// Apply the convention matching.
        /// </summary>
        /// <param name="typeSet">The discovery system set of candidate types.</param>
        /// <param name="serviceFactorySet">The set to add entries into.</param>
        public void Apply(TypeSet typeSet, ServiceFactorySet serviceFactorySet)
        {
            // Unlike the default convention, non-public concrete types are included here.
            var types = typeSet.GetTypes(nc => !nc.IsAbstract);
            foreach (var type in types)
            {
                // GetInterfaces includes inherited interfaces, so a type whose interface extends
                // another reports two and is skipped.
                var interfaces = type.GetInterfaces();
                // Zero or several interfaces leave the service choice ambiguous, so the type is
                // not registered.
                if (interfaces.Length is not 1)
                {
                    continue;
                }

                var inter = interfaces.Single();
                serviceFactorySet.AddService(inter, type);
            }
        }
    }
}
