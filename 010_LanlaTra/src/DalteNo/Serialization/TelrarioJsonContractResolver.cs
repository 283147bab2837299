// Telrario JSON serialization / deserialization components.

using System;
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;


namespace DalteNo.Serialization
{
/// <summary>
/// Custom contract resolver to handle serialization to user space
/// </summary>
public class TelrarioJsonContractResolver : CamelCasePropertyNamesContractResolver
{	
	/// <summary>
	/// Override contract resolver to set custom converters on specific types to control to user space serialization 
	/// </summary>
	protected override JsonContract CreateContract(Type objectType)
	{
		var contract = base.CreateContract(objectType);

		// EventTag gets its own converter; enums are written as names and dates as epoch values.
		if (objectType == typeof(EventTag) || objectType == typeof(EventTag?))
		{
			contract.Converter = new EventTagJsonConverter();
		}
		else if (IsEnumOrNullableEnum(objectType))
		{
			contract.Converter = new StringEnumConverter();
		}
		else if (objectType == typeof(DateTime) || objectType == typeof(DateTime?) ||
				 objectType == typeof(DateTimeOffset))
		{
			contract.Converter = new EpochDateTimeConverter();
		}

		return contract;
	}
	
	
	/// <summary>
	///  Checks if an object is an enum or nullable enum
	/// </summary>
	private static bool IsEnumOrNullableEnum(Type t)
	{
		// Nullable enums need the underlying type check because typeof(MyEnum?).IsEnum is false.
		return t.IsEnum || (Nullable.GetUnderlyingType(t)?.IsEnum ?? false);
	}
}

}
