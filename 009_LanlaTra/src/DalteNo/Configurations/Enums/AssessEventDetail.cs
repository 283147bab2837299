/*
 * Three detail levels for assess events; Minimal is zero, the default value.
 */
namespace DalteNo.Configurations.Enums
{
    public enum AssessEventDetail
    {
        Minimal = 0,
        Full,
        Undefined
    }
}
