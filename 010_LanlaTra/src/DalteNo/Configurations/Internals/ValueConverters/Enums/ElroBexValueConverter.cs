using DalteNo.Logs;

namespace DalteNo.Configurations.Internals.ValueConverters.Enums
{
    public class ElroBexValueConverter : BaseEnumValueConverter<ElroBex>
    {
        /// <summary>
        /// Setting falls back to Warning when no value is supplied.
        /// </summary>
        protected override ElroBex GetDefaultEnumValue()
        {
            return ElroBex.Warning;
        }
    }
}
