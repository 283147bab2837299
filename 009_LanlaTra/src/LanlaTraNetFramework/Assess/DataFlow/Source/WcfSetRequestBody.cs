/*
 * Runs after a WCF source has fired and stores the request body on the current request if none has
 * been stored yet. It takes the Message from ThisObject or the first argument, depending on
 * _messageTarget. For a buffered message holding JSON message data, it copies the raw buffer
 * bytes; otherwise it falls back to message.ToString(). Reflection handles are resolved lazily and
 * cached in fields. Each Type field is written with Volatile.Write after its properties, so a
 * non-null Type marks its group as initialized.
 */
using System;
using System.Reflection;
using System.ServiceModel.Channels;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
namespace LanlaTraNetFramework.Assess.DataFlow.Source;

public class WcfSetRequestBody : IAfterSourceAction
{
	private readonly MessageTypeLocation _messageTarget;

	private System.Type _bufferedMessageType;

	private System.Type _jsonBufferedMessageDataType;

	private System.Type _messageType;

	private PropertyInfo _messageDataProperty;

	private PropertyInfo _bufferProperty;

	private PropertyInfo _messageEncoderProperty;

	private readonly IRequestContext _requestContext;

	public WcfSetRequestBody(MessageTypeLocation messageTarget, IRequestContext requestContext)
	{
		_messageTarget = messageTarget;
		_requestContext = requestContext;
	}

	public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
	{
		// _messageType is written last in InitializeMessageTypes, so once it is non-null the
		// BufferedMessage type and MessageData property are already set.
		if (_messageType == null)
		{
			InitializeMessageTypes();
		}
		var current = _requestContext.Current;
		if (current == null)
		{
			return;
		}
		byte[] bodyBytes = current.BodyBytes;
		// If body bytes already hold data, the earlier value is kept and nothing is overwritten.
		if (bodyBytes != null && bodyBytes.Length != 0)
		{
			return;
		}
		object obj;
		// Every location other than This reads ParamArray[0]; the factory passes P0 for
		// DeserializeRequest rules.
		if (_messageTarget != MessageTypeLocation.This)
		{
			object[] paramArray = context.ParamArray;
			obj = paramArray[0];
		}
		else
		{
			obj = context.ThisObject;
		}
		if (!(obj is Message message))
		{
			return;
		}
		if (_bufferedMessageType.IsInstanceOfType(message))
		{
			object messageData = _messageDataProperty.GetValue(message);
			// The simple type name is checked first, so the JSON type is resolved only from an
			// assembly that actually produced such data.
			if (messageData != null && messageData.GetType().Name == "JsonBufferedMessageData")
			{
				if (_jsonBufferedMessageDataType == null)
				{
					InitializeJsonTypes(messageData);
				}
				if (_jsonBufferedMessageDataType.IsInstanceOfType(messageData))
				{
					object bufferValue = _bufferProperty.GetValue(messageData);
					object encoderValue = _messageEncoderProperty.GetValue(messageData);
					// If either value is null, the raw copy is skipped and control falls through
					// to the ToString fallback.
					if (bufferValue != null && encoderValue != null)
					{
						ArraySegment<byte> buffer = (ArraySegment<byte>)bufferValue;
						// A buffer of 78000 bytes is copied; one of 78001 bytes clears the body
						// and logs the size instead.
						if (buffer.Count <= 78000)
						{
							byte[] array = new byte[buffer.Count];
							// Only the segment's window from Offset for Count bytes is copied, not
							// the whole backing array.
							Buffer.BlockCopy(buffer.Array, buffer.Offset, array, 0, buffer.Count);
							current.SetBodyBytes(array);
						}
						else
						{
							current.SetBody(null);
							Logging.LogVerbose(() => $"{nameof(WcfSetRequestBody)}: Post json body size [{buffer.Count}] was too long.  Not storing.");
						}
						// Returning here means the ToString fallback is not used once a JSON
						// buffer was handled, even when it was too large.
						return;
					}
				}
			}
		}
		// Reached for messages that are not buffered, for data that is not JSON buffered data, and
		// when the buffer or encoder is null.
		current.SetBody(message.ToString());
	}

	private void InitializeMessageTypes()
	{
		var messageType = typeof(Message);
		_bufferedMessageType = messageType.Assembly.GetType("System.ServiceModel.Channels.BufferedMessage");
		_messageDataProperty = _bufferedMessageType.GetProperty("MessageData", (BindingFlags.Instance | BindingFlags.NonPublic));
		System.Threading.Volatile.Write(ref _messageType, messageType);
	}

	/// <summary>
	/// The JSON type is looked up in the assembly of the observed message data, using its nested
	/// type name.
	/// </summary>
	private void InitializeJsonTypes(object messageData)
	{
		Assembly assembly = messageData.GetType().Assembly;
		var jsonBufferedMessageDataType = assembly.GetType("System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData");
		_bufferProperty = jsonBufferedMessageDataType.GetProperty("Buffer", (BindingFlags.Instance | BindingFlags.Public));
		_messageEncoderProperty = jsonBufferedMessageDataType.GetProperty("MessageEncoder", (BindingFlags.Instance | BindingFlags.Public));
		System.Threading.Volatile.Write(ref _jsonBufferedMessageDataType, jsonBufferedMessageDataType);
	}
}
