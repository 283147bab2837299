namespace DalteNo.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;

    /// <inheritdoc />
    /// <summary>
    /// A JSON text writer that makes sure that a given max size or nesting level is not exceeded.
    /// </summary>
    public class ConstrainedJsonTextWriter : JsonTextWriter
    {
        /// <summary>
        /// Limits are checked on every write, so depth compares against Top after the start token
        /// is written and size against the buffer length so far.
        /// </summary>
        private readonly int _maxDepth;
        private readonly int _maxBytes;
        private readonly StringWriter _writer;
        private readonly JsonSerializerSettings _settings;
        private bool _truncated;
        private bool _disposed;

        public List<string> TruncationErrors { get; } = new List<string>();

        /// <inheritdoc />
        /// <summary>
        /// Creates a ConstrainedJsonTextWriter.
        /// </summary>
        /// <param name="writer">The string writer to use underneath</param>
        /// <param name="settings">The JsonSerializerSettings</param>
        /// <param name="maxDepth">The maximum nesting depth to allow</param>
        /// <param name="maxBytes">The maximum size of the buffer before JSON serialization is stopped</param>
        public ConstrainedJsonTextWriter(StringWriter writer, JsonSerializerSettings settings, int maxDepth, int maxBytes)
            : base(writer)
        {
            _writer = writer;
            _settings = settings ?? throw new InvalidOperationException($"{nameof(JsonSerializerSettings)} must be provided");
            _maxDepth = maxDepth;
            _maxBytes = maxBytes;

            // Subscribing to the shared settings lets this writer swallow its own truncation
            // exceptions; Dispose unsubscribes, so reusing the settings never keeps a dead writer
            // attached.
            _settings.Error += OnSettingsError;
        }

        /// <summary>
        /// Write a value to the JSON output.
        /// </summary>
        /// <param name="value">The string value to be written</param>
        /// <exception cref="TelrarioJsonSerializationException"/>
        public override void WriteValue(object value)
        {
            // When writing a value, check to see if we've exceeded either the max depth or max size. If either of those
            // conditions have been met, we throw a TelrarioJsonSerializationException so that the caller can handle the
            // error in some capacity (possibly logging, removing some elements, or serializing to JSON again with
            // truncation disabled).
            EnforceLimits();
            base.WriteValue(value);
        }

        /// <summary>
        /// Write a value to the JSON output.
        /// </summary>
        /// <param name="value">The string value to be written</param>
        /// <exception cref="TelrarioJsonSerializationException"/>
        public override void WriteValue(string value)
        {
            // When writing a value, check to see if we've exceeded either the max depth or max size. If either of those
            // conditions have been met, we throw a TelrarioJsonSerializationException so that the caller can handle the
            // error in some capacity (possibly logging, removing some elements, or serializing to JSON again with
            // truncation disabled).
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

        public override void WriteStartArray()
        {
            base.WriteStartArray();
            // The check runs after the start token, so Top already includes the new level; with
            // maxDepth 12 the thirteenth nested container throws.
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

        /// <inheritdoc />
        /// <summary>
        /// Disposes of the writer, ensuring appropriate clean-up.
        /// </summary>
        /// <param name="disposing">Whether or not to dispose of unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // Only the managed path unhooks the handler, since the settings object may already
                // be gone during finalization.
                _settings.Error -= OnSettingsError;
            }

            _disposed = true;
            base.Dispose(disposing);
        }

        private void OnSettingsError(object sender, Newtonsoft.Json.Serialization.ErrorEventArgs args)
        {
            // Only truncation errors are handled here, so that serialization can go on and still produce a valid,
            // truncated result. Any other error is left to the serializer.
            if (!(args.ErrorContext.Error is TelrarioJsonSerializationException))
            {
                return;
            }

            // Marking the error handled lets the serializer skip the member that overflowed and
            // keep writing, so the result stays well-formed JSON.
            args.ErrorContext.Handled = true;

            // Truncate to max 25 errors so that we don't spam our logs/spill.
            if (TruncationErrors.Count < 25)
            {
                TruncationErrors.Add(args.ErrorContext.Error.Message);
            }
        }

        private void EnforceLimits()
        {
            // Top counts open containers, so a value inside 12 nested objects is at depth 12 and
            // still allowed.
            if (Top > _maxDepth)
            {
                // Only write a TRUNCATED comment the first time this happens
                if (!_truncated)
                {
                    // The comment goes out only once, so a run of later failures adds no extra
                    // markers.
                    WriteComment("TRUNCATED");
                }

                // Once we've exceeded this limit, mark the output as truncated and stop this write
                _truncated = true;
                throw new TelrarioJsonSerializationException($"Depth {Top} exceeds Max Depth {_maxDepth}, at path \"{Path}\"");
            }

            // Check how many bytes have been written to the underlying buffer so far
            var bytesWritten = _writer.GetStringBuilder().Length;
            // Length counts UTF-16 characters, not encoded bytes, so multibyte text can go over
            // the byte limit once encoded. Equal to the limit still passes.
            if (bytesWritten <= _maxBytes)
            {
                return;
            }
            
            // Only write a TRUNCATED comment the first time this happens
            if (!_truncated)
            {
                WriteComment("TRUNCATED");
            }

            // Once we've exceeded this limit, mark the output as truncated and stop this write
            _truncated = true;
            // Every later write past the limit throws again, so each following member is also
            // skipped until the serializer stops writing.
            throw new TelrarioJsonSerializationException($"Bytes Written {bytesWritten:N0} exceeds Max Bytes {_maxBytes:N0}, at path \"{Path}\"");
        }        
    }
}
