/*
 * Sets Minimal as the default AssessEventDetail value, exposed through the base class's
 * GetDefaultValue and Format.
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
