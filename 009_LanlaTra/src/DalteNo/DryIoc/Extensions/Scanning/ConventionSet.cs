using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using DalteNo.DryIoc.Extensions.Scanning.Conventions;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// Holds <see cref="IScanningConvention">conventions</see> that get applied to <see cref="TypeSet">Types</see> set
    /// as a result of an <see cref="Assembly"/> <see cref="AssemblyScanner">scan</see>.
    /// </summary>
    public class ConventionSet
    {
        /// <summary>
        /// A set keeps a convention instance from being applied twice when added more than once.
        /// </summary>
        private readonly HashSet<IScanningConvention> conventions = new HashSet<IScanningConvention>();

        /// <summary>
        /// Adds a <paramref name="convention"/> to be applied after assembly scanning.
        /// </summary>
        /// <param name="convention">The convention to apply.</param>
        public void AddConvention(IScanningConvention convention)
        {
            conventions.Add(convention);
        }

        /// <summary>
        /// Gets all the registered <see cref="IScanningConvention">conventions</see>.
        /// </summary>
        /// <returns>All the registered <see cref="IScanningConvention">conventions</see>.</returns>
        public IEnumerable<IScanningConvention> GetConventions()
        {
            // The live set is returned, so adding conventions while it is enumerated would throw.
            return conventions;
        }
    }
}
