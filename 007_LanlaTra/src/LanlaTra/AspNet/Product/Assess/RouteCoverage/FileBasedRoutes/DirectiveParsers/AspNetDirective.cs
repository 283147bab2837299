/*
 * Immutable holder pairing a parsed directive's name with its attribute dictionary, which the
 * directive parsers query for Class or Inherits.
 */
using System.Collections.Specialized;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.FileBasedRoutes.DirectiveParsers
{
	public class AspNetDirective : IAspNetDirective
	{
		public string Name { get; }
		public StringDictionary Attributes { get; }

		public AspNetDirective(string name, StringDictionary attributes)
		{
			this.Name = name;
			this.Attributes = attributes;
		}
	}
}
