/*
 * Contract that turns one original configuration key into a Translation model.
 */
using DalteNo.Configurations.Internals.Models;

namespace DalteNo.Configurations.Internals
{
    public interface ITranslationBuilder
    {
        Translation Build(string originalKey);
    }
}
