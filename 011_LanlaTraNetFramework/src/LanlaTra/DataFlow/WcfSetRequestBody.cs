using System;
using System.Net.Mime;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Text;
using DalteNo.Policy;
using LanlaTra.DataFlow;
using LanlaTra.Model;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// An action for applications that supply a WCF service to populate the content body with the specific drivers
    /// for reading the input of JSON messages that 4.0 does not support.  Has specific functionality for
    /// 4.5 and 4.7 json input messages.
    /// </summary>
    public class WcfSetRequestBody : IAfterSourceAction
    {
        /// <summary>
        /// Says whether the Message is found on the hooked instance or as the first parameter.
        /// </summary>
        private MessageTypeLocation _messageTarget;

        // 4.5+ fields to support developer facing json
        private Type _bmType;

        private Type _jsonMessageDataType;
        private Type _messageType;
        private PropertyInfo _bmMessageDataProp;
        private PropertyInfo _jsonMessageBufferProp;
        private PropertyInfo _jsonMessageEncoderProp;
        private IRequestContext _requestContext;

        /// <summary>
        /// Expects a MessageTypeLocation describing where the message object should live either on
        /// this context or on the param array. Also takes a dependency for the current request context.
        /// </summary>
        /// <param name="messageTarget"></param>
        /// <param name="requestContext"></param>
        public WcfSetRequestBody(MessageTypeLocation messageTarget, IRequestContext requestContext)
        {
            _messageTarget = messageTarget;
            _requestContext = requestContext;
        }

        /// <summary>
        /// Execute this class after the source event has been finished.
        /// We do this in an after action due to content body input tracking.  Because
        /// the source event for input tracking is built on the body of the request,
        /// and this action provides the content body drivers for WCF's JSON, it is imperative
        /// that this runs after the source event has completed.
        /// </summary>
        /// <param name="rule">not used</param>
        /// <param name="context">the hooked call holding the message</param>
        public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
        {
            // one time use of reflection to support WCF Json input
            if (_messageType == null)
            {
                // _messageType is set last in SetServiceModelFields, so it serves as the flag that
                // the reflection lookups have been done.
                SetServiceModelFields();
            }

            LanlaTra.Sensors.RequestContext currentRequest = _requestContext.Current;
            // Returns when there is no current request or a body was already captured. An existing
            // body is never overwritten.
            if (currentRequest == null || currentRequest.Body?.Length > 0)
            {
                // if there is already an input body, then the supplied input currently collides
                // with how CSP works and this needs to be disabled.
                return;
            }

            Message message;

            if (MessageTypeLocation.This == _messageTarget)
            {
                message = context.ThisObject as Message;
            }
            else
            {
                // Assumes that in the parameter case the Message is the first argument.
                message = context.ParamArray[0] as Message;
            }

            if (message == null)
            {
                return;
            }

            Encoding encoding;

            // if there is json data being read in, there will be a field MessageData that is set on the message.
            if (_bmType.IsInstanceOfType(message))
            {
                // For a buffered message, MessageData exposes the raw bytes that were received, so
                // the original JSON can be read without re-serializing.
                object messageData = _bmMessageDataProp.GetValue(message, null);

                // Matching on the short type name avoids loading the JSON encoder types until a
                // JSON message is actually seen.
                if (null != messageData && messageData.GetType().Name == "JsonBufferedMessageData")
                {
                    if (_jsonMessageDataType == null)
                    {
                        // The JSON types are resolved lazily from the assembly that owns the
                        // message data, because that type lives outside the Message assembly.
                        SetServiceModelWebFields(messageData);
                    }

                    if (_jsonMessageDataType.IsInstanceOfType(messageData))
                    {
                        var buffer = _jsonMessageBufferProp.GetValue(messageData, null);
                        var messageEncoder = _jsonMessageEncoderProp.GetValue(messageData, null);

                        if (buffer != null && messageEncoder != null)
                        {
                            // Only the segment's bytes are copied. For example, an offset of 10
                            // and a count of 5 copy bytes 10 through 14 of the shared buffer.
                            ArraySegment<byte> body = (ArraySegment<byte>)buffer;
                            byte[] bodyBytes = new byte[body.Count];
                            System.Buffer.BlockCopy(body.Array, body.Offset, bodyBytes, 0, body.Count);
                            currentRequest.SetBody(bodyBytes);
                            return;
                        }
                    }
                }
            }

            // Fallback for everything that is not buffered JSON: the message text is encoded with
            // the request's charset.
            encoding = Encoding.GetEncoding(GetCharsetFromContentType(currentRequest.ContentType));
            currentRequest.SetBody(encoding.GetBytes(message.ToString()));
        }

        private void SetServiceModelFields()
        {
            var messageType = typeof(Message);
            var assembly = messageType.Assembly;
            _bmType = assembly.GetType("System.ServiceModel.Channels.BufferedMessage", false, false);
            _bmMessageDataProp = _bmType.GetProperty("MessageData", BindingFlags.NonPublic | BindingFlags.Instance);
            System.Threading.Volatile.Write(ref _messageType, messageType);
        }

        private void SetServiceModelWebFields(object messageData)
        {
            var messageDataAssembly = messageData.GetType().Assembly;
            var jsonMessageDataType = messageDataAssembly.GetType("System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData", false, false);
            _jsonMessageBufferProp = jsonMessageDataType.GetProperty("Buffer", BindingFlags.Instance | BindingFlags.Public);
            _jsonMessageEncoderProp = jsonMessageDataType.GetProperty("MessageEncoder", BindingFlags.Instance | BindingFlags.Public);
            System.Threading.Volatile.Write(ref _jsonMessageDataType, jsonMessageDataType);
        }

        /// <summary>
        /// Returns the Content-Type charset, or "utf-8" when the header or its charset is missing.
        /// A malformed header throws from ContentType.
        /// </summary>
        private static string GetCharsetFromContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return "utf-8";
            }

            ContentType parsedType = new ContentType(contentType);
            if (string.IsNullOrEmpty(parsedType.CharSet))
            {
                return "utf-8";
            }

            return parsedType.CharSet;
        }
    }
}
