/*
 * Enumerates RazorPageInfo items without taking any input.
 */
using System.Collections.Generic;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public interface IRazorPageInfoProvider
    {
        IEnumerable<RazorPageInfo> GetRazorPageInfo();
    }
}
