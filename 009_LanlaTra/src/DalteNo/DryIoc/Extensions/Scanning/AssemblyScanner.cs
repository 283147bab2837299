using System;
using System.Reflection;
using DalteNo.DryIoc.Extensions.Scanning.Conventions;

namespace DalteNo.DryIoc.Extensions.Scanning
{
    /// <summary>
    /// Scans an <see cref="Assembly"/> for <see cref="ConventionSet">conventions</see> and applies them.
    /// </summary>
    public class AssemblyScanner
    {
        private readonly TypeSet typeSet = new TypeSet();
        private readonly ConventionSet conventionSet = new ConventionSet();
        private readonly ServiceFactorySet serviceFactorySet;

        /// <summary>
        /// Initializes a new instance of the <see cref="AssemblyScanner"/> class.
        /// </summary>
        public AssemblyScanner(ServiceFactorySet serviceFactorySet)
        {
            this.serviceFactorySet = serviceFactorySet;
        }

        /// <summary>
        /// Scans an assembly for <see cref="IScanningConvention">conventions</see> and applies them.
        /// </summary>
        public void Scan(Action<ScanContext> func)
        {
            // The callback first fills the type set and conventions; conventions run only after it
            // returns so each sees every added type and filter.
            func(new ScanContext(this.typeSet, this.conventionSet));

            // The convention order follows HashSet enumeration and is not guaranteed to match the
            // order they were added.
            foreach (var convention in this.conventionSet.GetConventions())
            {
                convention.Apply(this.typeSet, this.serviceFactorySet);
            }
        }
    }
}
