/*
 * Holds a single string constant whose value equals its own name.
 */
namespace LanlaTraNetFramework.Sensors
{
    public class FrameworkSensorConstants
    {
        public const string IsFillingFormCollection = "IsFillingFormCollection"; 
    }
}
