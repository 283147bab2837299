// Telrario JSON serialization / deserialization components.

using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;


namespace DalteNo.Serialization
{


/// <summary>
/// Caps nesting depth and buffered size while writing; each breach throws
/// TelrarioJsonSerializationException, which the settings Error handler marks handled so
/// serialization continues.
/// </summary>
public class ConstrainedJsonTextWriter : JsonTextWriter
{
	/// <summary>
	/// Messages from limit breaches that were marked handled. OnSettingsError stops adding after 25
	/// entries.
	/// </summary>
	public List<string>  TruncationErrors { get; } = new List<string>();
	
	
	private readonly int                   _maxDepth;
	private readonly int                   _maxBytes;
	private readonly StringWriter          _writer;
	/// <summary>
	/// The constructor subscribes to this object's Error event. The serializer must therefore be
	/// created from this same settings instance, or breaches propagate as ordinary exceptions.
	/// </summary>
	private readonly JsonSerializerSettings _settings;
	/// <summary>
	/// Ensures the TRUNCATED comment is written only once per writer, even if many later tokens
	/// also breach a limit.
	/// </summary>
	private          bool                  _truncated;
	private          bool                  _disposed;
	
	
	
	public ConstrainedJsonTextWriter(StringWriter writer, JsonSerializerSettings settings, int maxDepth, int maxBytes)
	  : base(writer)
	{
		_writer = writer;
		_settings = settings ?? throw new InvalidOperationException("JsonSerializerSettings must be provided");
		_maxDepth         = maxDepth;
		_maxBytes         = maxBytes;
		// This mutates the caller's settings. Dispose removes the handler so a reused settings
		// object stops calling into a finished writer.
		_settings.Error += OnSettingsError;
	}
	
	
	/// <summary>
	/// Value writes check limits before writing, so a token that arrives after a breach is rejected
	/// instead of appended.
	/// </summary>
	public override void WriteValue(object value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(string value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(int value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(long value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(double value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(decimal value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(bool value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(DateTime value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(DateTimeOffset value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	public override void WriteValue(byte[] value)
	{
		EnforceLimits();
		base.WriteValue(value);
	}

	/// <summary>
	/// Structural writes check after the base call, so Top already counts the new container. With
	/// maxDepth 12, the thirteenth nested start raises Top to 13, and the check throws.
	/// </summary>
	public override void WriteStartArray()
	{
		base.WriteStartArray();
		EnforceLimits();
	}

	public override void WriteEndArray()
	{
		base.WriteEndArray();
		EnforceLimits();
	}

	public override void WriteStartObject()
	{
		base.WriteStartObject();
		EnforceLimits();
	}

	public override void WriteEndObject()
	{
		base.WriteEndObject();
		EnforceLimits();
	}

	public override void WriteEnd()
	{
		base.WriteEnd();
		EnforceLimits();
	}

	protected override void Dispose(bool disposing)
	{
		if (!_disposed)
		{
			if (disposing)
			{
				_settings.Error -= OnSettingsError;
			}

			_disposed = true;
		}
		
		base.Dispose(disposing);
	}


	/// <summary>
	/// Only this writer's own exception is marked handled. Json.NET then skips the failing member
	/// or item and continues, while any other serialization error still propagates.
	/// </summary>
	private void OnSettingsError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
	{
		if (args.ErrorContext.Error is TelrarioJsonSerializationException)
		{
			args.ErrorContext.Handled = true;

			if (TruncationErrors.Count < 25)
			{
				TruncationErrors.Add(args.ErrorContext.Error.Message);
			}
		}
	}
	
	
	private void EnforceLimits()
	{
		// Top is the base writer's current nesting depth: 1 inside a root object, 2 inside an
		// object nested in it, and so on.
		var depth = Top;
		if (depth > _maxDepth)
		{
			if (!_truncated)
			{
				WriteComment("TRUNCATED");
			}

			_truncated = true;
			throw new TelrarioJsonSerializationException($"Depth {Top} exceeds Max Depth {_maxDepth}, at path \"{Path}\"");
		}
		
		// Measures characters held in the StringWriter's buffer, not encoded bytes. Because the
		// check runs after structural tokens are written, the buffer can overshoot the limit by
		// one token before it throws.
		var size = _writer.GetStringBuilder().Length;
		if (size > _maxBytes)
		{
			if (!_truncated)
			{
				WriteComment("TRUNCATED");
			}

			_truncated = true;
			throw new TelrarioJsonSerializationException($"Bytes Written {size:N0} exceeds Max Bytes {_maxBytes:N0}, at path \"{Path}\"");
		}
	}
}


}
