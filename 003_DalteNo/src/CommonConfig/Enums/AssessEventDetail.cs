/*
 * Enum of event detail levels: Minimal, Full or Undefined.
 */
namespace DalteNo.CommonConfig.Enums
{
    public enum AssessEventDetail
    {
        Minimal,
        Full,
        Undefined
    }
}
