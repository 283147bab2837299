using DalteNo.Policy.Dataflow;
using Newtonsoft.Json;

namespace DalteNo.Serialization
{
    public partial class EventTagJsonConverter
    {
        /// <summary>
        /// Writes an EventTag as its name, the form ReadJson reads back; null is written as null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value is EventTag tag)
            {
                writer.WriteValue(EventTagStringConverter.GetEventTag(tag));
            }
            else
            {
                writer.WriteNull();
            }
        }
    }
}
