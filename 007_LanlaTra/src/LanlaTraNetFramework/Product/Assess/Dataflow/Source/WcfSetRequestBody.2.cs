/*
 * After a WCF source method runs, records the request body from the WCF Message when the current
 * request has no body bytes yet. The message is taken from the instance or from the first
 * argument, depending on the configured location. Reflection on non-public ServiceModel types
 * detects buffered JSON message data; in that case the raw buffer bytes are copied as a truncated
 * body. Otherwise the message's string form becomes the body. Reflected types and properties are
 * resolved once and cached in fields for later calls.
 */
using System;
using System.Linq;
using System.Reflection;
using System.ServiceModel.Channels;
using DalteNo.Extensions;
using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.DataFlow.Source.Post;
using NLog;

namespace LanlaTraNetFramework.Product.Assess.DataFlow.Source
{
    public class WcfSetRequestBody : IAfterSourceAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("WcfSetRequestBody");

        private readonly MessageTypeLocation _messageTarget;
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Reflection caches stay null until resolved; a lookup that finds nothing leaves its field
        /// null, so it is tried again on the next call.
        /// </summary>
        private Type _bmType;
        private Type _jsonMessageDataType;
        private PropertyInfo _bmMessageDataProp;
        private PropertyInfo _jsonMessageBufferProp;
        private PropertyInfo _jsonMessageEncoderProp;

        public WcfSetRequestBody(MessageTypeLocation messageTarget, IThreadDataContainer threadDataContainer)
        {
            _messageTarget = messageTarget;
            _threadDataContainer = threadDataContainer;
        }

        public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
        {
            // If BufferedMessage or its non-public MessageData property cannot be resolved, the
            // action does nothing.
            var (bmType, bmMessageDataProp) = GetServiceModelFields();

            if (bmType == null || bmMessageDataProp == null)
            {
                return;
            }

            // Body bytes already captured take precedence; a null Request or null BodyBytes makes
            // the lifted comparison false, so processing continues.
            if (_threadDataContainer.ThreadData.Request?.BodyBytes?.Length > 0)
            {
                // We already have an incoming body, so no need to process further
                return;
            }

            // The "as" cast turns a non-Message value or an empty slot into null, which ends
            // processing below.
            var thisMessage = _messageTarget == MessageTypeLocation.This
                ? context.ThisObject as Message
                : context.ParamArray[0] as Message;

            if (thisMessage == null)
            {
                return;
            }

            if (bmType.IsInstanceOfType(thisMessage))
            {
                var messageData = bmMessageDataProp.GetValue(thisMessage, null);

                // The cheap simple-name test runs first, so the JSON reflection lookup happens
                // only for JSON buffered data.
                if (messageData != null && messageData.GetType().Name == "JsonBufferedMessageData")
                {
                    // Only false if we are using WCF JSON which is rare, but it happens
                    var (jsonMessageDataType, jsonMessageBufferProp, jsonMessageEncoderProp) = GetServiceModelWebFields(messageData);

                    if (jsonMessageDataType is null || jsonMessageBufferProp is null || jsonMessageEncoderProp is null)
                    {
                        return;
                    }

                    if (jsonMessageDataType.IsInstanceOfType(messageData))
                    {
                        var jsonBuffer = jsonMessageBufferProp.GetValue(messageData, null);
                        var jsonEncoder = jsonMessageEncoderProp.GetValue(messageData, null);

                        if (jsonBuffer != null && jsonEncoder != null)
                        {
                            // The Buffer value is unboxed as ArraySegment<byte>; the callback
                            // copies destination.Length bytes starting at the segment's Offset, so
                            // a destination of 30 bytes for a 50-byte segment keeps only the first
                            // 30.
                            var arrayBuffer = (ArraySegment<byte>)jsonBuffer;

                            _threadDataContainer.ThreadData.Request.SetTruncatedBodyBytes(
                                arrayBuffer.LongCount(),
                                destination =>
                                {
                                    Buffer.BlockCopy(arrayBuffer.Array, arrayBuffer.Offset, destination, 0, destination.Length);
                                });

                            // Currently for WCF JSON the body is empty by design, but this could change in the future
                            // We have nothing else to do, so just return
                            // Not sure if we should log in that case, but WCF JSON is only used in the context of AJAX, and these would be very noisy.
                            return;
                        }
                    }
                }
            }

            // Reached for non-buffered messages, non-JSON buffered data, or JSON data whose buffer
            // or encoder is null; the message's ToString text becomes the body.
            _threadDataContainer.ThreadData.Request.SetBody(thisMessage.ToString());
        }

        /// <summary>
        /// Resolves BufferedMessage from the assembly that defines Message, then its non-public
        /// instance MessageData property; any exception yields (null, null).
        /// </summary>
        private (Type bmType, PropertyInfo bmMessageDataProp) GetServiceModelFields()
        {
            try
            {
                if (_bmType is null)
                {
                    var assembly = typeof(Message).Assembly;
                    var bmType = assembly.GetType("System.ServiceModel.Channels.BufferedMessage");
                    _bmType = bmType;
                }

                if (_bmMessageDataProp is null)
                {
                    _bmMessageDataProp = _bmType?.GetProperty("MessageData", BindingFlags.Instance | BindingFlags.NonPublic);
                }

                return (_bmType, _bmMessageDataProp);
            }
            catch
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Resolves the nested JsonBufferedMessageData type from the assembly of the given message
        /// data object, along with its public Buffer and MessageEncoder properties, and caches each
        /// result.
        /// </summary>
        private (Type jsonMessageDataType, PropertyInfo jsonMessageBufferProp, PropertyInfo jsonMessageEncoderProp) GetServiceModelWebFields(object messageData)
        {
            // This only works for WCF sites configured to use JSON, which is rare.
            if (_jsonMessageDataType is null)
            {
                var jsonMessageDataType = messageData.GetType().Assembly.GetType("System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData");
                _jsonMessageDataType = jsonMessageDataType;
            }

            // The assignment inside ?? caches each property after the first successful lookup; a
            // null result is looked up again on the next call.
            var jsonMessageBufferProp = _jsonMessageBufferProp ?? (_jsonMessageBufferProp = _jsonMessageDataType.GetProperty("Buffer", BindingFlags.Instance | BindingFlags.Public));
            var jsonMessageEncoderProp = _jsonMessageEncoderProp ?? (_jsonMessageEncoderProp = _jsonMessageDataType.GetProperty("MessageEncoder", BindingFlags.Instance | BindingFlags.Public));

            return (_jsonMessageDataType, jsonMessageBufferProp, jsonMessageEncoderProp);
        }
    }
}
