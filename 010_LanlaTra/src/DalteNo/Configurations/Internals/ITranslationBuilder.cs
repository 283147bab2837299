/*
 * Builds a Translation from one original configuration key.
 */
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals
{
    public interface ITranslationBuilder
    {
        Translation Build(string originalKey);
    }
}
