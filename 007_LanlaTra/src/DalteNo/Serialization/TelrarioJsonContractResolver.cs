#if !NETCOREAPP3_1
namespace DalteNo.Serialization
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using Newtonsoft.Json.Serialization;
    using System;
    using DalteNo.Policy.Dataflow;
    using DalteNo.Utilities;

    /// <inheritdoc />
    /// <summary>
    /// Like the default Newtonsoft.Json contract resolver but converts enum to string.
    /// </summary>
    public class TelrarioJsonContractResolver : CamelCasePropertyNamesContractResolver
    {
        /// <summary>
        /// Creates a contract.
        /// </summary>
        /// <param name="objectType">The type of the object to be serialized.</param>
        /// <returns>A <see cref="JsonContract"/></returns>
        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = base.CreateContract(objectType);
            if (objectType == typeof(EventTag) ||
                objectType == typeof(EventTag?))
            {
                contract.Converter = new EventTagJsonConverter();
            }
            else if (IsEnumOrNullableEnum(objectType))
            {
                contract.Converter = new StringEnumConverter();
            }

            if (objectType == typeof(DateTime) ||
                objectType == typeof(DateTime?) ||
                objectType == typeof(DateTimeOffset))
            {
                contract.Converter = new EpochDateTimeConverter();
            }

            return contract;
        }

        /// <summary>
        /// Determines whether the type is enum or nullable enum.
        /// </summary>
        /// <param name="t">The type.</param>
        private static bool IsEnumOrNullableEnum(Type t)
        {
            if (t.IsEnum)
            {
                return true;
            }

            var u = Nullable.GetUnderlyingType(t);
            return u != null && u.IsEnum;
        }
    }
}
#endif
