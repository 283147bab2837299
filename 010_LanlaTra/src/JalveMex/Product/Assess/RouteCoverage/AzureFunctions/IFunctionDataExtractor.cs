using JalveMex.Reflection;

namespace JalveMex.Product.Assess.RouteCoverage.AzureFunctions
{
    /// <summary>
    /// Turns a function metadata array, reached through an accessor rather than a typed array, into
    /// IFunctionData entries.
    /// </summary>
    public interface IFunctionDataExtractor
    {
        /// <summary>
        /// Extracts IFunctionData instances from a given ImmutableArrayAccessor instance.
        /// </summary>
        /// <param name="functionMetadataArray"></param>
        /// <returns>
        ///  An array of IFunctionData instances; if the given value is null or IsEmpty, the
        ///  returned array will be an empty array.
        /// </returns>
        IFunctionData[] Extract(ImmutableArrayAccessor functionMetadataArray);
    }
}
