/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
namespace DalteNo.Utilities
{
    public class TargetFrameworkVersionParser
    {
        public TargetFrameworkVersionParser()
        {
        }
    }
}
