/*
 * Picks candidate MVC controller types from one assembly. Assemblies that the shared inspection
 * check rejects for "System.Web.Mvc" yield an empty list. Otherwise it keeps loadable types that
 * are public, non-abstract, inherit System.Web.Mvc.Controller and have names ending in
 * "Controller", matched case-sensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities;

namespace LanlaTra.AspNet.RouteCoverage
{
    public class SelectMvcControllersFromAssembly : IMvcControllerSelector
    {
        private readonly Assembly _assembly;
        /// <summary>
        /// One shared instance is returned for every rejected assembly, so callers must not add to
        /// it.
        /// </summary>
        private static readonly List<Type> EmptyList = new List<Type>();

        public SelectMvcControllersFromAssembly(Assembly assembly)
        {
            _assembly = assembly;
        }

        public IEnumerable<Type> GetControllerTypes()
        {
            if (!RouteCoverageUtils.ShouldAssemblyBeInspected(_assembly, "System.Web.Mvc"))
            {
                return EmptyList;
            }

            // Where is deferred, so the type filter runs each time the result is enumerated.
            return _assembly.GetLoadableTypes()
                .Where(t => !t.IsAbstract && t.IsPublic &&
                            TypeUtil.InheritsFrom(t, "System.Web.Mvc.Controller", false) &&
                            t.Name.EndsWith("Controller", StringComparison.Ordinal));
        }
    }
}
