/*
 * Fills the current request's body after a WCF message source fires, reading the Message from the
 * intercepted instance or the first argument, as chosen at construction. A body that already holds
 * bytes is left untouched. A buffered message carrying JSON-buffered data has its raw buffer
 * copied in as body bytes when it is at most 78000 bytes, and its body is cleared when larger.
 * Other messages that pass the checks, and JSON data lacking a buffer or encoder, are stored as
 * the text of message.ToString(). Reflection handles for internal WCF types are resolved on first
 * use and kept in instance fields.
 */
using System;
using System.Net.Mime;
using System.Reflection;
using System.ServiceModel.Channels;
using System.Text;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Sensors;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTraNetFramework.Sensors.DataFlow.Source
{
    /// <summary>
    /// Action to take when a source has been created from a WCF deserializer
    /// </summary>
    public class WcfSetRequestBody : IAfterSourceAction
    {
        /// <summary>
        /// Fixed per instance: This reads context.ThisObject, otherwise context.ParamArray[0] is
        /// used.
        /// </summary>
        private MessageTypeLocation target;
        /// <summary>
        /// Lazily resolved reflection handles: a non-null messageType marks that InitType() has
        /// run, and a non-null jsonBufferedType marks that InitType(object) has run.
        /// </summary>
        private Type bufferedType;
        private Type jsonBufferedType;
        private Type messageType;
        private PropertyInfo messageDataProperty;
        private PropertyInfo bufferProperty;
        private PropertyInfo messageEncoderProperty;

        private readonly IRequestContext requestContext;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="messageTarget"></param>
        /// <param name="requestContext"></param>
        public WcfSetRequestBody(MessageTypeLocation messageTarget, IRequestContext requestContext)
        {
            this.target = messageTarget;
            this.requestContext = requestContext;
        }

        /// <inheritdoc />
        public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
        {
            // messageType is assigned last in InitType, so a non-null value means bufferedType and
            // messageDataProperty are already set.
            if (this.messageType == null)
            {
                this.InitType();
            }

            var requestData = this.requestContext.Current;

            // A body already captured is kept; if BodyBytes is null, the ?. comparison yields null
            // > 0, which is false, so processing continues.
            if (requestData == null || requestData.BodyBytes?.Length > 0)
            {
                return;
            }

            Message message;

            if (this.target == MessageTypeLocation.This)
            {
                message = context.ThisObject as Message;
            }
            else
            {
                // With P0, a first argument that is not a Message becomes null and ends processing
                // at the next check.
                message = context.ParamArray[0] as Message;
            }

            if (message == null)
            {
                return;
            }

            // normal insert / update content path
            if (this.bufferedType.IsInstanceOfType(message))
            {
                object messageData = this.messageDataProperty.GetValue(message, null);

                // The short type name is checked first; the exact type is then confirmed against
                // the type resolved from messageData's own assembly.
                if (messageData != null && messageData.GetType().Name == "JsonBufferedMessageData")
                {
                    // json messages use a special object with no interesting satisfactory members, so deal with this first
                    if (this.jsonBufferedType == null)
                    {
                        // Resolved from messageData's assembly, so only the first JSON message
                        // triggers the lookup.
                        InitType(messageData);
                    }

                    // jsonBufferedType will only be defined when explicitly handling new JSON messages
                    if (this.jsonBufferedType.IsInstanceOfType(messageData))
                    {
                        // at this point, messageData contains grist for all subsequent logic

                        object buffer = this.bufferProperty.GetValue(messageData, null);
                        // Buffer is boxed as ArraySegment<byte>; both values must be non-null or
                        // the code falls through to the ToString path.
                        object messageEncoder = this.messageEncoderProperty.GetValue(messageData, null);

                        if (buffer != null && messageEncoder != null)
                        {
                            var arraySegment = (ArraySegment<byte>)buffer;

                            // The limit is inclusive: a 78000-byte body is stored, while 78001
                            // bytes clears it.
                            if (arraySegment.Count <= 78000)
                            {
                                byte[] staging = new byte[arraySegment.Count];
                                // Copies only the segment's window, Offset through Offset + Count,
                                // of the larger underlying array into an exactly sized array.
                                Buffer.BlockCopy(arraySegment.Array, arraySegment.Offset, staging, 0, arraySegment.Count);
                                requestData.SetBodyBytes(staging);
                            }
                            else
                            {
                                // An oversized JSON body leaves no body at all, and the return
                                // below keeps it from being stored as ToString text.
                                requestData.SetBody(null);
                                Logging.LogVerbose(() => $"{nameof(WcfSetRequestBody)}: Post json body size [{arraySegment.Count}] was too long.  Not storing.");
                            }

                            return;
                        }
                    }
                }
            }

            // wcf message path
            requestData.SetBody(message.ToString());
        }

        /// <summary>
        /// Resolves BufferedMessage from the assembly that defines Message, along with its
        /// non-public MessageData property.
        /// </summary>
        private void InitType()
        {
            var messageType = typeof(Message);
            this.bufferedType = messageType.Assembly.GetType("System.ServiceModel.Channels.BufferedMessage");

            // find the non-public member named "MessageData"
            this.messageDataProperty = this.bufferedType.GetProperty(
                "MessageData",
                BindingFlags.NonPublic | BindingFlags.Instance);
            // Written last, so messageType becomes non-null only once both handles above are set.
            System.Threading.Volatile.Write(ref this.messageType, messageType);
        }

        /// <summary>
        /// Resolves the nested JSON buffered data type and its public Buffer and MessageEncoder
        /// properties from the given instance's assembly.
        /// </summary>
        private void InitType(object messageDataInstance)
        {
            Assembly loadedAssembly = messageDataInstance.GetType().Assembly;

            var jsonBufferedType = loadedAssembly
                .GetType("System.ServiceModel.Channels.JsonMessageEncoderFactory+JsonMessageEncoder+JsonBufferedMessageData");

            this.bufferProperty = jsonBufferedType.GetProperty("Buffer", BindingFlags.Public | BindingFlags.Instance);

            this.messageEncoderProperty = jsonBufferedType.GetProperty("MessageEncoder", BindingFlags.Public | BindingFlags.Instance);
            // Written last, so jsonBufferedType becomes non-null only after both property handles
            // are assigned.
            System.Threading.Volatile.Write(ref this.jsonBufferedType, jsonBufferedType);
        }

        /// <summary>
        /// Falls back to UTF-8's web name when the content type is empty or names no charset:
        /// "text/xml; charset=utf-16" gives "utf-16", while "text/xml" gives "utf-8"; ContentType
        /// throws on a malformed string.
        /// </summary>
        private static string GetCharset(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return Encoding.UTF8.WebName;
            }

            string charset = new ContentType(contentType).CharSet;
            if (string.IsNullOrEmpty(charset))
            {
                return Encoding.UTF8.WebName;
            }

            return charset;
        }
    }
}
