/*
 * Returns the Class attribute of a WebHandler directive, matching the directive name regardless of
 * case; a null directive, another directive name or a missing Class attribute yields null.
 */
using System;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
	public class AshxDirectiveParser : IAshxDirectiveParser
	{
		public string FindClass(IAspNetDirective directive)
		{
			if (directive == null)
			{
				return null;
			}

			var isWebHandlerDirective = string.Equals(directive.Name, "WebHandler", StringComparison.OrdinalIgnoreCase);
			var hasClassAttribute = isWebHandlerDirective && directive.Attributes.ContainsKey("Class");
			if (isWebHandlerDirective && hasClassAttribute)
			{
				return directive.Attributes["Class"];
			}
			return null;
		}
	}
}
