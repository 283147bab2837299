/*
 * Captures the body of a WCF request after a source method runs. The Message comes from either the
 * intercepted instance or its first argument, as chosen at construction. Buffered JSON messages
 * have their raw bytes copied out through reflection on non-public WCF types; any other message is
 * stored as its ToString text. The reflected types and properties are looked up on first use and
 * cached in fields, with wcfType and jsonDataType written last as ready markers. A request that
 * already holds body bytes is left alone.
 */
#region
using System;
using System.Net.Mime;
using System.Reflection;
using System.ServiceModel.Channels;

using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Model;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Model;
using System.Diagnostics.CodeAnalysis;
#endregion
namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    public class WcfSetRequestBody : IAfterSourceAction
    {
        private MessageTypeLocation messageTarget;

        private Type buffMessageType;

        private Type jsonDataType;

        /// <summary>
        /// Used only as a ready marker. It stays null until SetupTypes has filled buffMessageType
        /// and messageDataProp.
        /// </summary>
        private Type wcfType;

        private PropertyInfo messageDataProp;

        private PropertyInfo buffProp;

        private PropertyInfo encoderProp;

        private IRequestContext requestContext;

        public WcfSetRequestBody(MessageTypeLocation messageTarget, IRequestContext requestContext)
        {
            this.messageTarget = messageTarget;
            this.requestContext = requestContext;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is chill, we catch all exceptions")]
        public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
        {
            // The reflection lookups run on the first call, not in the constructor.
            if (wcfType == null)
            {
                SetupTypes();
            }

            var req = this.requestContext.Current;
            if (req == null)
            {
                return;
            }

            // Only BodyBytes are checked; a request that already holds any bytes is left
            // unchanged.
            if (req.BodyBytes != null && req.BodyBytes.Length > 0)
            {
                return;
            }

            // With This, ThisObject must be a Message. Otherwise ParamArray[0] is used, indexed
            // without a length check. A value that is not a Message gives null and the method
            // returns.
            Message msg = messageTarget == MessageTypeLocation.This ? context.ThisObject as Message : ((object[])context.ParamArray)[0] as Message;
            if (msg == null)
            {
                return;
            }

            if (buffMessageType.IsInstanceOfType(msg))
            {
                object buffData = this.messageDataProp.GetValue(msg, null);

                // Only data whose runtime type name is JsonBufferedMessageData continues. Other
                // buffered data, or none, is stored as text.
                if (buffData == null || buffData.GetType().Name != "JsonBufferedMessageData")
                {
                    req.SetBody(msg.ToString());
                    return;
                }

                // The JSON type is looked up from the assembly of the first such buffData and then
                // cached.
                if (jsonDataType == null)
                {
                    SetupJsonMessageType(buffData);
                }

                if (!jsonDataType.IsInstanceOfType(buffData))
                {
                    req.SetBody(msg.ToString());
                    return;
                }

                var arraySegment = this.buffProp.GetValue(buffData, null);

                var encoderData = this.encoderProp.GetValue(buffData, null);

                if (arraySegment == null || encoderData == null)
                {
                    req.SetBody(msg.ToString());
                    return;
                }

                ArraySegment<byte> segment = (ArraySegment<byte>)arraySegment;

                // Bodies over 78000 bytes are dropped: SetBody(null) is called and nothing is
                // copied. For example, a 78001-byte segment is discarded, while exactly 78000
                // bytes are kept.
                if (segment.Count > 78000)
                {
                    req.SetBody(null);
                    Logging.LogVerbose(() => $"{nameof(WcfSetRequestBody)}: Post json body size [{segment.Count}] was too long.  Not storing.");
                    return;
                }

                // get copy of the bytes, can't hold on to the reference since the buffer will be pushed back to the WCF pool.
                byte[] bodyData = new byte[segment.Count];
                // Copies exactly Count bytes starting at Offset, so bytes of the pooled array
                // outside the segment are not included.
                Buffer.BlockCopy(segment.Array, segment.Offset, bodyData, 0, segment.Count);
                
                // set byte body data on the request
                req.SetBodyBytes(bodyData);
            }
            else
            {
                req.SetBody(msg.ToString());
            }
        }

        private void SetupTypes()
        {
            // setup stuff for BufferedMessage
            Assembly wcfAssembly = typeof(Message).Assembly;
            // BufferedMessage and its MessageData property are non-public, so they are found by
            // name in the assembly that defines Message.
            buffMessageType = wcfAssembly.GetType("System.ServiceModel.Channels.BufferedMessage");
            messageDataProp = buffMessageType.GetProperty("MessageData", BindingFlags.Instance | BindingFlags.NonPublic);
            // Written last with a volatile write, so the two field writes above are published
            // before the ready marker.
            System.Threading.Volatile.Write(ref wcfType, typeof(Message));
        }

        private void SetupJsonMessageType(object buffData)
        {
            // setup stuff for JsonMessageData
            Assembly jsonAssembly = buffData.GetType().Assembly;
            // The nested type is looked up by name in the assembly of buffData; "+" separates the
            // nesting levels.
            var jsonType = jsonAssembly.GetType("System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData");
            buffProp = jsonType.GetProperty("Buffer", BindingFlags.Instance | BindingFlags.Public);
            encoderProp = jsonType.GetProperty("MessageEncoder", BindingFlags.Instance | BindingFlags.Public);
            // Written last with a volatile write, after buffProp and encoderProp are set,
            // following the same pattern as SetupTypes.
            System.Threading.Volatile.Write(ref jsonDataType, jsonType);
        }

        /// <summary>
        /// Returns the charset of a Content-Type value, falling back to "utf-8" when the value or
        /// its charset is empty. For example, "application/json; charset=utf-16" gives "utf-16" and
        /// "application/json" gives "utf-8". A malformed value makes the ContentType constructor
        /// throw.
        /// </summary>
        private static string GetEncodingNameFromProperty(string ctype)
        {
            if (string.IsNullOrEmpty(ctype))
            {
                return "utf-8";
            }

            ContentType ct = new ContentType(ctype);
            string charset = ct.CharSet;

            if (string.IsNullOrEmpty(charset))
            {
                return "utf-8";
            }

            return charset;
        }
    }
}
