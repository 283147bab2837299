/*
 * Enum converter for AssessEventDetail that uses the base's case-insensitive parse and defaults to
 * Minimal.
 */
using DalteNo.Configurations.Enums;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class AssessEventDetailValueConverter : BaseEnumValueConverter<AssessEventDetail>
    {
        protected override AssessEventDetail GetDefaultEnumValue()
        {
            return AssessEventDetail.Minimal;
        }
    }
}
