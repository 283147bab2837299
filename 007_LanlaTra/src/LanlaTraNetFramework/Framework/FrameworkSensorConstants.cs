/*
 * Holds one string constant whose value equals its own name.
 */
namespace LanlaTraNetFramework.Framework
{
    public class FrameworkSensorConstants
    {
        public const string IsFillingFormCollection = "IsFillingFormCollection";
    }
}
