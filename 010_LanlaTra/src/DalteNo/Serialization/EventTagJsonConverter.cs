// Telrario JSON serialization / deserialization components.

using System;
using DalteNo.Policy.Dataflow;
using Newtonsoft.Json;


namespace DalteNo.Serialization
{


public partial class EventTagJsonConverter : JsonConverter
{
	/// <summary>
	/// Only reading is implemented here; CanConvert also accepts the nullable form of EventTag.
	/// </summary>
	public override bool CanConvert(Type objectType)
	{
		return objectType == typeof(EventTag) || objectType == typeof(EventTag?);
	}


	public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
	{
		switch (reader.TokenType)
		{
			// Null goes to exception for EventTag; EventTag? reads it as null.
			case JsonToken.Null:
				if (objectType == typeof(EventTag?))
				{
					return null;
				}

				throw new JsonSerializationException($"Cannot convert null value to {typeof(EventTag)}");
		
			// Strings are mapped to their event tag.
			case JsonToken.String:
				// The string-to-tag mapping is done entirely by EventTagStringConverter.
				return EventTagStringConverter.GetEventTagFromString((string)reader.Value);
		
			// All else (objects, numbers, bools) goes to exception.
			default:
				throw new JsonSerializationException($"Cannot convert value '{reader.Value}' to {typeof(EventTag)}");
		}
	}
}


}
