using System;
using Newtonsoft.Json;

namespace DalteNo.Utilities
{
    public partial class EpochDateTimeConverter
    {
        /// <summary>
        /// Writes a DateTime or DateTimeOffset as epoch milliseconds, the form ReadJson reads back;
        /// null is written as null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            switch (value)
            {
                case null:
                    writer.WriteNull();
                    break;
                case DateTimeOffset dateTimeOffset:
                    writer.WriteValue(DateTimeUtil.ConvertToEpochTime(dateTimeOffset.UtcDateTime));
                    break;
                case DateTime dateTime:
                    writer.WriteValue(DateTimeUtil.ConvertToEpochTime(dateTime));
                    break;
                default:
                    throw new JsonSerializationException("Expected a DateTime or DateTimeOffset value");
            }
        }
    }
}
