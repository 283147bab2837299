/*
 * After a WCF message source has run, stores the request body on the current thread's request, but
 * only if no body bytes were captured yet. The Message is taken from the called object or from the
 * first argument, depending on the MessageTypeLocation the factory chose. The internal
 * BufferedMessage type and its non-public MessageData property are found by reflection and cached
 * in instance fields. For JSON buffered message data, the raw bytes of its buffer are copied into
 * the request. Every other message is recorded through message.ToString().
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using NLog;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Dataflow.Source.Post;

namespace LanlaTraNetFramework.Product.Assess.Dataflow.Source
{
    public class WcfSetRequestBody : IAfterSourceAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(WcfSetRequestBody));

        private readonly MessageTypeLocation _messageTarget;

        private readonly IThreadDataContainer _threadDataContainer;

        #region Message Data Types
        /// <summary>
        /// These reflection results stay null until found. Each getter retries its lookup on every
        /// call while its field is still null.
        /// </summary>
        private Type _bmType;

        private Type _jsonMessageDataType;

        private PropertyInfo _bmMessageDataProp;

        private PropertyInfo _jsonMessageBufferProp;

        private PropertyInfo _jsonMessageEncoderProp;
        #endregion

        public WcfSetRequestBody(MessageTypeLocation messageTarget, IThreadDataContainer threadDataContainer)
        {
            _messageTarget = messageTarget;
            _threadDataContainer = threadDataContainer;
        }

        public void SourceActionCompleted(SourceRule rule, ref DataflowContext context)
        {
            // If the loaded System.ServiceModel assembly lacks BufferedMessage or its MessageData
            // property, nothing is recorded.
            var (messageType, bmMessageDataProp) = this.GetServiceModelFields();
            if (messageType == null || bmMessageDataProp == null)
            {
                return;
            }

            var request = _threadDataContainer.ThreadData.Request;
            // A body that is already non-empty is kept as it is. Only a request with null or
            // zero-length BodyBytes gets filled, so a later source in the same request does not
            // overwrite an earlier body.
            if (request == null || (request.BodyBytes != null && request.BodyBytes.Length != 0))
            {
                return;
            }

            // With P0, ParamArray[0] holds the Message passed to DeserializeRequest.
            var message = _messageTarget == MessageTypeLocation.This
                ? context.ThisObject as Message
                : context.ParamArray[0] as Message;
            if (message == null)
            {
                return;
            }

            // A message that is not a BufferedMessage skips the JSON path and goes straight to the
            // ToString fallback.
            if (messageType.IsInstanceOfType(message))
            {
                var messageData = bmMessageDataProp.GetValue(message, null);

                // handle WCF REST
                if (messageData != null && messageData.GetType().Name == "JsonBufferedMessageData")
                {
                    // The cheap check on the type name comes first. The reflected full type is
                    // then checked with IsInstanceOfType before its properties are read.
                    var (jsonMessageType, jsonMessageBufferProp, jsonMessageEncoderProp) = this.GetServiceModelWebFields(messageData);
                    if (jsonMessageType == null || jsonMessageBufferProp == null || jsonMessageEncoderProp == null) return;

                    if (jsonMessageType.IsInstanceOfType(messageData))
                    {
                        var jsonBuffer = jsonMessageBufferProp.GetValue(messageData, null);
                        var jsonEncoder = jsonMessageEncoderProp.GetValue(messageData, null);
                        if (jsonBuffer != null && jsonEncoder != null)
                        {
                            // Buffer is an ArraySegment<byte>, so the boxed value is unboxed here.
                            // The callback copies destination.Length bytes starting at the
                            // segment's offset. For example, with Offset 10, a count of 500 and a
                            // 500-byte destination, it copies array bytes 10 through 509.
                            var arrayBuffer = (ArraySegment<byte>)jsonBuffer;
                            request.SetTruncatedBodyBytes(arrayBuffer.LongCount(), destination =>
                                Buffer.BlockCopy(arrayBuffer.Array, arrayBuffer.Offset, destination, 0, destination.Length));
                            // Returning here skips the ToString fallback once the raw bytes are
                            // stored.
                            return;
                        }
                    }
                }
            }

            // Fallback for non-buffered messages, non-JSON message data, or JSON data whose buffer
            // or encoder is null.
            request.SetBody(message.ToString());
        }

        private (Type, PropertyInfo) GetServiceModelFields()
        {
            var bmType = typeof(Message);

            if (_bmType == null)
            {
                // BufferedMessage is looked up in the assembly that defines Message. If it is not
                // found, the property lookup below also yields null.
                _bmType = bmType.Assembly.GetType("System.ServiceModel.Channels.BufferedMessage");
            }

            if (_bmMessageDataProp == null)
            {
                _bmMessageDataProp = _bmType?.GetProperty("MessageData", BindingFlags.NonPublic | BindingFlags.Instance);
            }

            return (_bmType, _bmMessageDataProp);
        }

        private (Type, PropertyInfo, PropertyInfo) GetServiceModelWebFields(object messageData)
        {
            if (_jsonMessageDataType == null)
            {
                // The nested JSON type is looked up in the assembly of the message data's actual
                // runtime type, which the caller has already matched by its Name.
                _jsonMessageDataType = messageData.GetType().Assembly
                    .GetType("System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData");
            }

            var jsonMessageType = _jsonMessageDataType;

            if (_jsonMessageBufferProp == null)
            {
                // Buffer and MessageEncoder are public instance properties of the nested type and
                // are cached in the same way as the type itself.
                _jsonMessageBufferProp = jsonMessageType.GetProperty("Buffer", BindingFlags.Instance | BindingFlags.Public);
            }

            var jsonMessageBufferProp = _jsonMessageBufferProp;

            if (_jsonMessageEncoderProp == null)
            {
                _jsonMessageEncoderProp = jsonMessageType.GetProperty("MessageEncoder", BindingFlags.Instance | BindingFlags.Public);
            }

            var jsonMessageEncoderProp = _jsonMessageEncoderProp;

            return (jsonMessageType, jsonMessageBufferProp, jsonMessageEncoderProp);
        }
    }
}
