using System.Linq;
using System.Reflection;

namespace DalteNo.DryIoc.Extensions.Scanning.Conventions
{
    /// <summary>
    /// Provides an implementation of the IScanningConvention that
    /// matches a resolving type for the derived instance type based
    /// on matching simple class naming conventions with the derived type.
    /// </summary>
    public class RegisterDefaultInterface : IScanningConvention
    {
        /// <summary>
        /// Apply the convention matching.
        /// </summary>
        /// <param name="typeSet">The discovery system set of candidate types.</param>
        /// <param name="serviceFactorySet">The set to add entries into.</param>
        public void Apply(TypeSet typeSet, ServiceFactorySet serviceFactorySet)
        {
            // Only concrete public or nested-public types are considered, since the interface name
            // comes from the class name alone.
            var foundTypes = typeSet.GetTypes(nb => nb.IsAbstract is false && (nb.IsPublic || nb.IsNestedPublic));

            foreach (var methodType in foundTypes)
            {
                // GetInterface matches the simple name, so class Foo looks for IFoo among all
                // implemented interfaces, including inherited ones; a generic class keeps its
                // arity suffix, e.g. Foo`1 needs IFoo`1.
                var defaultInterface = methodType.GetInterface(string.Concat("I", methodType.Name));

                // Classes without a same-named interface are skipped, not reported.
                if (defaultInterface is null)
                {
                    continue;
                }

                serviceFactorySet.AddService(defaultInterface, methodType);
            }
        }
    }
}
