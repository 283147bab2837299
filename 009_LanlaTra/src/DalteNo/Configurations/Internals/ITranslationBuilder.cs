using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals
{
    /// <summary>
    /// Builds translation collections using the instances of ITranslators.
    /// </summary>
    public interface ITranslationBuilder
    {
        /// <summary>
        /// Builds translation collection for the requested key.
        /// </summary>
        /// <param name="originalKey">key to be translated to other dialects</param>
        /// <returns>translation collection</returns>
        Translation Build(string originalKey);
    }
}
