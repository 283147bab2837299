using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DalteNo.Utilities;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Utilities;
using JetBrains.Annotations;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.Mvc
{
	/// <summary>
	/// The default MVC controller selector implementation.
	/// </summary>
	public class SelectMvcControllersFromAssembly : IMvcControllerSelector
	{
		private readonly Assembly _assembly;
		private static readonly List<Type> EmptyList = new List<Type>();

		/// <summary>
		/// Initializes a new instance of the <see cref="SelectMvcControllersFromAssembly"/> class.
		/// </summary>
		/// <param name="assembly">The assembly.</param>
		public SelectMvcControllersFromAssembly([JetBrains.Annotations.NotNull] Assembly assembly)
		{
			_assembly = assembly;
		}


		/// <summary>
		/// Gets the controller types.
		/// </summary>
		/// <returns></returns>
		public IEnumerable<Type> GetControllerTypes()
		{
			// Assemblies that fail this check for System.Web.Mvc yield the shared empty list,
			// never null.
			if (!RouteCoverageUtils.ShouldAssemblyBeInspected(_assembly, "System.Web.Mvc")) return EmptyList;
			// Only types that can be loaded are examined, so one unloadable type does not stop the
			// scan.
			var types = LanlaTra.Utilities.AssemblyExtensions.GetLoadableTypes(_assembly);
			// The name must end in "Controller" exactly (ordinal, case-sensitive), matching what
			// the URL predictor strips; abstract or non-public types are never routable.
			return types.Where(
				t => !t.IsAbstract && t.IsPublic && (t.InheritsFrom("System.Web.Mvc.Controller", false) &&
				                                     t.Name.EndsWith("Controller", StringComparison.Ordinal)));
		}
	}
}
