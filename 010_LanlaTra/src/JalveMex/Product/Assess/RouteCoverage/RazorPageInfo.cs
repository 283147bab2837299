/*
 * Holds a Razor page's handler signature, relative path and HTTP verb.
 */
namespace JalveMex.Product.Assess.RouteCoverage
{
    public class RazorPageInfo
    {
        public string Signature { get; set; }
        public string RelativePath { get; set; }
        public string Verb { get; set; }
    }
}
