/*
 * Returns the Class attribute of a WebService directive, matching the directive name regardless of
 * case; a null directive, another directive name or a missing Class attribute yields null.
 */
using System;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
	public class AsmxDirectiveParser : IAsmxDirectiveParser
	{
		public string FindClass(IAspNetDirective directive)
		{
			if (directive == null)
			{
				return null;
			}

			var isWebServiceDirective = string.Equals(directive.Name, "WebService", StringComparison.OrdinalIgnoreCase);
			var hasClassAttribute = isWebServiceDirective && directive.Attributes.ContainsKey("Class");
			if (isWebServiceDirective && hasClassAttribute)
			{
				return directive.Attributes["Class"];
			}
			return null;
		}
	}
}
