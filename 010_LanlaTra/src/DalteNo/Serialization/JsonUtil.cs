// Telrario JSON serialization / deserialization components.

using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;


namespace DalteNo.Serialization
{

public static class JsonUtil
{
	/// <summary>
	/// These settings and the serializer below carry the same resolver and null handling. A change
	/// to one must be mirrored in the other, or string and stream output will differ.
	/// </summary>
	private static readonly JsonSerializerSettings TelrarioJsonSettings = new JsonSerializerSettings()
	{
		ContractResolver  = new TelrarioJsonContractResolver(),
		NullValueHandling = NullValueHandling.Ignore
	};

	private static readonly JsonSerializer TelrarioJsonSerializer = new JsonSerializer()
	{
		ContractResolver  = new TelrarioJsonContractResolver(),
		NullValueHandling = NullValueHandling.Ignore
	};

	
	public static string SerializeObject(object obj)
	{
		return JsonConvert.SerializeObject(obj, TelrarioJsonSettings);
	}


	public static void SerializeObject(object obj, Stream stream)
	{
		// leaveOpen keeps the caller's stream usable afterwards. Disposing the writers at the end
		// of the block flushes the buffered text into that stream.
		using (var writer     = new StreamWriter(stream, Encoding.UTF8, 1024, leaveOpen: true))
		using (var jsonWriter = new JsonTextWriter(writer))
		{
			TelrarioJsonSerializer.Serialize(jsonWriter, obj);
		}
	}


	public static string SerializeObjectSafelyForLogging(object obj, List<string> truncationErrors = null)
	{
		const int MaxDepth = 12;
		// 5120 * 1024 gives a cap of 5,242,880 characters.
		const int MaxBytes = 5120 * 1024;

		// The settings are created fresh on each call because the constrained writer attaches its
		// Error handler to them. Ignore drops members that point back to an object already being
		// written, instead of throwing.
		var settings = new JsonSerializerSettings() { ReferenceLoopHandling = ReferenceLoopHandling.Ignore };
		using (var writer = new StringWriter())
		using (var jsonWriter = new ConstrainedJsonTextWriter(writer, settings, MaxDepth, MaxBytes))
		{
			// The serializer must be built from the same settings the writer subscribed to, so
			// that depth and size breaches are handled instead of thrown.
			JsonSerializer.Create(settings).Serialize(jsonWriter, obj);
			var result = writer.ToString();
			if (truncationErrors != null) truncationErrors.AddRange(jsonWriter.TruncationErrors);
			return result;
		}
	}


	public static T DeserializeObject<T>(string json)
	{
		return JsonConvert.DeserializeObject<T>(json, TelrarioJsonSettings);
	}

	
	public static byte[] SerializeToBytes<T>(T target, Encoding encoding)
	{
		byte[] result;
		using (var memoryStream = new MemoryStream())
		using (var writer = new StreamWriter(memoryStream, encoding))
		{
			// Uses default settings, not the Telrario resolver, so names are not camel-cased and
			// nulls are written.
			JsonSerializer.Create().Serialize(writer, target, typeof(T));
			// StreamWriter buffers its output. Without this flush, ToArray could return an empty
			// or partial array.
			writer.Flush();
			result = memoryStream.ToArray();
		}
		return result;
	}
	
	
	public static T DeserializeFromBytes<T>(byte[] bytes, Encoding encoding)
	{
		using (var memoryStream = new MemoryStream(bytes, 0, bytes.Length, writable: false))
		using (var reader = new StreamReader(memoryStream, encoding))
		using (var jsonReader = new JsonTextReader(reader))
		{
			// Uses the same default settings as SerializeToBytes, so the two round-trip when given
			// the same encoding. Output from the camel-cased methods above may not map back onto
			// properties here.
			return JsonSerializer.Create().Deserialize<T>(jsonReader);
		}
	}
}

}
