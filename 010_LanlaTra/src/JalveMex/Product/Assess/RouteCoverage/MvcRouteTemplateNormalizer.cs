using Microsoft.AspNetCore.Routing.Template;
using System.Collections.Generic;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Turns a <see cref="RouteTemplate" /> into a normalized string.
    /// Eg: "api/MethodNoParams" is outputted for a route template which only has api/MethodNoParams segments.
    /// </summary>
    /// <remarks>
    /// Literals are kept as they are, required parameters are written as "{name}", catch-all parameters
    /// as "{*name}", and optional parameters are left out. Segments that end up empty are dropped.
    /// </remarks>
    public class MvcRouteTemplateNormalizer : IMvcRouteTemplateNormalizer
    {
        private const string SeparatorString = "/";

        /// <summary>
        /// Example: "api/{controller}/{id?}/{*rest}" becomes "api/{controller}/{*rest}", because
        /// the segment holding only "{id?}" ends up empty and is dropped.
        /// </summary>
        public string Normalize(RouteTemplate routeTemplate)
        {
            var segmentsStrings = new List<string>();
            foreach (var segment in routeTemplate.Segments)
            {
                var parameterText = string.Empty;

                foreach (var part in segment.Parts)
                {
                    if (part.IsLiteral)
                    {
                        // Literal text and parameters in one segment stay joined, e.g.
                        // "{name}.{ext}" keeps the dot between them.
                        parameterText += part.Text;
                        continue;
                    }

                    if (!part.IsParameter)
                    {
                        continue;
                    }

                    // Optional parameters are left out so that the url built from this template
                    // still resolves when the value is absent.
                    if (part.IsOptional)
                    {
                        continue;
                    }

                    // A catch all keeps its * inside the {} braces
                    parameterText += part.IsCatchAll ? $"{{*{part.Name}}}" : $"{{{part.Name}}}";
                }

                if (parameterText.Length > 0)
                {
                    segmentsStrings.Add(parameterText);
                }
            }

            // No leading slash is written; MvcUrlBuilder and the attribute-route mapper add it.
            return string.Join(SeparatorString, segmentsStrings);
        }
    }
}
