/*
 * Operating system platform result, with Unknown first and therefore the default value.
 */
namespace DalteNo.Telemetry.Data.Getters
{
    public enum OsPlatformGetterResult
    {
        Unknown,
        Windows,
        Linux,
        OSX
    }
}
