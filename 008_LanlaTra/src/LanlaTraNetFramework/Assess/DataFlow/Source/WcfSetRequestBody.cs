/*
 * Records the body of an incoming WCF request on the current request context once a message has
 * been read. It reaches internal System.ServiceModel types through reflection and caches the
 * resolved types and properties in instance fields. For a buffered message holding JSON buffered
 * data, it copies the raw bytes out of the data's Buffer segment. In other cases it stores the
 * message's ToString() text instead. It does nothing if a body is already present or the
 * reflection lookups fail.
 */
using System;
using System.Reflection;
using System.ServiceModel.Channels;
using LanlaTra.Media;
using LanlaTra.Model.Http;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Legacy;
using LanlaTra.Legacy.Policy.DataFlow;
using LanlaTra.Legacy.Policy.DataFlow.TypeReferences;
using LanlaTra.Product.Assess.DataFlow.Source.Post;

namespace LanlaTraNetFramework.Assess.DataFlow.Source
{
    public class WcfSetRequestBody : IAfterSourceAction
    {
        private static readonly NLog.ILogger Logger = Common.Logs.NLogManager.CreateLogger("WcfSetRequestBody");

        private readonly MessageTypeLocation _messageTarget;
        private readonly IRequestContext _requestContext;

        private Type _bmType;
        private Type _jsonMessageDataType;
        private PropertyInfo _bmMessageDataProp;
        private PropertyInfo _jsonMessageBufferProp;
        private PropertyInfo _jsonMessageEncoderProp;

        public WcfSetRequestBody(MessageTypeLocation messageTarget, IRequestContext requestContext)
        {
            _messageTarget = messageTarget;
            _requestContext = requestContext;
        }

        public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
        {
            // .NET standard has a reference to System.ServiceModel.Primitives and it won't find the message type, even though
            // it compiled successfuly
            //
            // this function is called after the Message.ToString() is called, so we can use some reflection
            // to call the appropriate function with the available objects, so we don't have to add .NET
            // framework specific dependencies
            var (type, prop) = GetServiceModelFields();
            // If the buffered-message type or its MessageData property cannot be resolved, nothing
            // is recorded, not even the ToString() fallback.
            if (type == null || prop == null)
            {
                return;
            }

            var requestData = _requestContext.Current;
            // Only a live request with no body bytes yet is filled, so the first body captured for
            // a request is kept.
            if (
                    requestData == null
                 || (requestData.BodyBytes != null
                 && requestData.BodyBytes.Length != 0)
               )
            {
                return;
            }

            // Any target other than This reads the message from the first call parameter.
            var message = _messageTarget == MessageTypeLocation.This ? context.ThisObject as Message : context.ParamArray[0] as Message;
            if (message == null)
            {
                return;
            }

            // The loop runs at most once and acts as a breakable block: each break falls through
            // to the ToString() fallback, while each return skips it.
            while (true)
            {
                if (!type.IsInstanceOfType(message))
                {
                    break;
                }

                var messageData = prop.GetValue(message, null);
                // The cheap short-name check comes first, so the second assembly lookup only runs
                // for JSON data.
                if (messageData == null || messageData.GetType().Name != "JsonBufferedMessageData")
                {
                    break;
                }

                var (jsonBufferDataType, buffProp, encoderProp) = GetServiceModelWebFields(messageData);
                // Failed JSON reflection lookups end the action without the ToString() fallback.
                if (jsonBufferDataType == null || buffProp == null || encoderProp == null)
                {
                    return;
                }

                if (!jsonBufferDataType.IsInstanceOfType(messageData))
                {
                    break;
                }

                // WCF - Avoid overhead of calling From and ToString by using Body                
                object urlEncodedObject = null, encoderObject = null;
                urlEncodedObject = buffProp.GetValue(messageData, null);
                encoderObject = encoderProp.GetValue(messageData, null);

                // If either value is missing, the ToString() fallback is used.
                if (urlEncodedObject == null || encoderObject == null)
                {
                    break;
                }

                // Encoded by WCF before application layer where assigned.
                // Probably no need to urlDecode as this would be application layer job.
                var lsUrlObject = (ArraySegment<byte>)urlEncodedObject;
                // Bodies over 78000 bytes are dropped. For example, an 80000-byte segment clears
                // the body, logs a trace message and records no text fallback.
                if (lsUrlObject.Count > 78000)
                {
                    requestData?.SetBody(null);
                    Logger.Trace(() => $"Post json body size [{lsUrlObject.Count}] was too long.  Not storing.");
                    return;
                }

                // The segment is a window into a possibly larger array, so only Count bytes
                // starting at Offset are copied into an array the request owns.
                var newBody = new byte[lsUrlObject.Count];
                Buffer.BlockCopy(lsUrlObject.Array, lsUrlObject.Offset, newBody, 0, lsUrlObject.Count);
                requestData.SetBodyBytes(newBody);
                return;
            }

            requestData.SetBody(message.ToString());
        }

        /// <summary>
        /// The type is cached once found. The MessageData property lookup is retried on each call
        /// while it stays null.
        /// </summary>
        private (Type type, PropertyInfo messageDataProp) GetServiceModelFields()
        {
            var type = _bmType ?? (_bmType = typeof(Message).Assembly.GetType("System.ServiceModel.Channels.BufferedMessage"));
            if (type != null && _bmMessageDataProp == null)
            {
                _bmMessageDataProp = type.GetProperty("MessageData", BindingFlags.NonPublic | BindingFlags.Instance);
            }

            return (type, _bmMessageDataProp);
        }

        private (Type type, PropertyInfo bufferProp, PropertyInfo encoderProp) GetServiceModelWebFields(
            object messageData)
        {
            // The JSON data type is looked up in the assembly of the message data object rather
            // than the one holding Message. A failed lookup leaves the cache null, so it is tried
            // again next time.
            var jsonDataType = _jsonMessageDataType ??
                               (_jsonMessageDataType = messageData.GetType().Assembly.GetType(
                                   "System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData"));
            if (jsonDataType == null)
            {
                return (null, null, null);
            }

            _jsonMessageBufferProp = _jsonMessageBufferProp ??
                                     jsonDataType.GetProperty("Buffer", BindingFlags.Public | BindingFlags.Instance);
            _jsonMessageEncoderProp = _jsonMessageEncoderProp ?? jsonDataType.GetProperty("MessageEncoder",
                                          BindingFlags.Public | BindingFlags.Instance);
            return (jsonDataType, _jsonMessageBufferProp, _jsonMessageEncoderProp);
        }
    }
}
