/*
 * Serializes and deserializes through one shared Json.NET settings object. It camel-cases property
 * names, drops null values, writes enums as strings, and sends DateTime and DateTimeOffset values,
 * including nullable ones, through EpochDateTimeConverter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;

namespace DalteNo.Utilities
{
    public static class JsonUtil
    {
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new TelrarioJsonContractResolver(),
            NullValueHandling = NullValueHandling.Ignore       // Nulls will not get serialized
        };

        public static string SerializeObject(object obj) => JsonConvert.SerializeObject(obj, JsonSerializerSettings);
        public static T DeserializeObject<T>(string json) => JsonConvert.DeserializeObject<T>(json, JsonSerializerSettings);
    }

    public class TelrarioJsonContractResolver : CamelCasePropertyNamesContractResolver
    {
        protected override JsonContract CreateContract(Type objectType)
        {
            var contract = base.CreateContract(objectType);

            // The underlying-type check lets nullable enums get the string converter too.
            if (IsEnumOrNullableEnum(objectType))
                contract.Converter = new Newtonsoft.Json.Converters.StringEnumConverter();

            // Putting the converter on the contract means it applies wherever the type appears,
            // without any attribute on the property.
            if (objectType == typeof(DateTime) || objectType == typeof(DateTime?) || objectType == typeof(DateTimeOffset) || objectType == typeof(DateTimeOffset?))
                contract.Converter = new EpochDateTimeConverter();

            return contract;
        }

        /// <summary>
        /// For example, typeof(DayOfWeek?) unwraps to DayOfWeek and returns true. typeof(int?)
        /// unwraps to int and returns false, and typeof(string) has no underlying type and also
        /// returns false.
        /// </summary>
        public static bool IsEnumOrNullableEnum(Type t)
        {
            if (t.IsEnum)
                return true;
            
            var u = Nullable.GetUnderlyingType(t);
            
            return (u != null) && u.IsEnum;
        }
    }
}
