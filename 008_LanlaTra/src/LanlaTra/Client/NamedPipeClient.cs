/*
 * Sends typed binary messages to a local service over a named pipe and can read back one reply.
 * Each public call opens a fresh client stream. SendMessageToService then connects, puts an
 * eight-byte header in front of the payload and writes the whole message in one call. The header
 * holds the message type and the total message length, both written in host byte order by
 * WriteIntToBuffer. GetResponseBytesFromService reads the reply from the same connected stream as
 * a four-byte length followed by that many body bytes. Failures are logged rather than thrown, so
 * callers see them only as a false result or a null reply.
 */
using DalteNo.Logs;
using System;
using System.IO;
using System.IO.Pipes;

namespace LanlaTra.Client
{
    public class NamedPipeClient : INamedPipeClient
    {
        /// <summary>
        /// Header space in front of every payload: the type at offset 0 and the byte count at
        /// offset 4, four bytes each.
        /// </summary>
        private const int ReservedSize = 8;
        private const string PipeName = "TelrarioNamedPipe_637EA7BA";
        /// <summary>
        /// Limit on the whole message, header included, so a payload can be at most 504 bytes.
        /// </summary>
        private const int MessageMaxSize = 512;
        private const int ConnectTimeoutMsec = 1000;
        private const int MessageTypeHeaderOffset = 0;
        private const int MessageByteCountHeaderOffset = 4;
        /// <summary>
        /// Used only for the reply, whose header carries just a length.
        /// </summary>
        private const int MessageByteCountHeaderSize = 4;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("NamedPipeClient");

        public void SendMessage(int type, byte[] messageBytes)
        {
            // Disposing the stream closes the connection after the single message.
            using (var client = new NamedPipeClientStream(PipeName))
            {
                SendMessageToService(type, messageBytes, client);
            }
        }

        private bool SendMessageToService(int type, byte[] messageBytes, NamedPipeClientStream client)
        {
            byte[] outBuffer;
            var outBufferSize = 0;
            // Example: a 504-byte payload gives 512 and is sent, while a 505-byte payload gives
            // 513 and is discarded without connecting.
            var messageSize = messageBytes.Length + ReservedSize;
            var serviceMessageMaxSize = MessageMaxSize;
            if (messageSize > serviceMessageMaxSize)
            {
                Logger.Error($"Attempted to send pipe message of type '{type}' that had byte size of '{messageBytes.Length}', which is greater than the maximum allowed size. Message was discarded.");
                return false;
            }

            var success = false;
            try
            {
                client.Connect(ConnectTimeoutMsec);
                // Set as soon as Connect returns, so the result reports that a connection was
                // made, even if the write below then throws.
                success = true;
                // Starting at position 8 leaves the first eight bytes zero-filled for the header,
                // which is written into the array afterwards.
                using (var stream = new MemoryStream { Position = ReservedSize })
                {
                    stream.Write(messageBytes, 0, messageBytes.Length);

                    outBuffer = stream.ToArray();
                    // Includes the header: a 10-byte payload yields 18 here, and 18 is what goes
                    // into the byte-count field.
                    outBufferSize = (int)stream.Length;
                    WriteIntToBuffer(type, outBuffer, MessageTypeHeaderOffset);
                    WriteIntToBuffer(outBufferSize, outBuffer, MessageByteCountHeaderOffset);

                    client.Write(outBuffer, 0, outBufferSize);
                    client.Flush();
                }
            }
            catch (FileNotFoundException)
            {
                Logger.Warn($"FileNotFoundException sending named pipe message with type: {type}. " +
                            "Service may not be running.");
            }
            catch (TimeoutException)
            {
                Logger.Warn($"TimeoutException sending named pipe message with type: {type}");
            }
            catch (Exception e)
            {
                // IOExceptions with this HResult are logged as a warning, like the other timeout
                // cases; every other exception is logged as an error.
                const int TimeoutHResult = unchecked((int)0x80070079);

                if (e is IOException && e.HResult == TimeoutHResult)
                {
                    Logger.Warn($"IOException sending named pipe message with type: {type}. " + 
                                "The semaphore timeout period has expired.");
                }
                else
                {
                    Logger.Error(e, "Error during NamedPipeCommunication.SendMessageToService.");
                }
            }

            return success;
        }

        private static void WriteIntToBuffer(int value, byte[] buffer, int i)
        {

            // Bytes follow the host's own order, which matches BitConverter.ToInt32 on the reading
            // side; on a little-endian host the value 18 becomes 18, 0, 0, 0.
            if (BitConverter.IsLittleEndian)
            {
                buffer[i]     = (byte)(value);
                buffer[i + 1] = (byte)(value >> 8);
                buffer[i + 2] = (byte)(value >> 16);
                buffer[i + 3] = (byte)(value >> 24);
            }
            else
            {
                buffer[i]     = (byte)(value >> 24);
                buffer[i + 1] = (byte)(value >> 16);
                buffer[i + 2] = (byte)(value >> 8);
                buffer[i + 3] = (byte)(value);
            }
        }

        public byte[] GetResponseBytesFromService(int type, byte[] messageBytes)
        {
            byte[] retValue;
            using (var client = new NamedPipeClientStream(PipeName))
            {
                // The reply is read from this same stream, so the connection must still be open
                // when sending returns.
                var success = SendMessageToService(type, messageBytes, client);

                if (success)
                {
                    // Read a response back from the service
                    var headerBuffer = new byte[MessageByteCountHeaderSize];
                    client.Read(headerBuffer, 0, MessageByteCountHeaderSize);

                    // Decoded in host byte order, matching how the request header was written.
                    var responseLength = BitConverter.ToInt32(headerBuffer, 0);
                    // A zero or negative length gives a null result.
                    if (responseLength > 0)
                    {
                        var bodyBuffer = new byte[responseLength];
                        // A single Read may fill only part of the body, so reading continues
                        // until the body is full or the stream ends.
                        int read = 0, n;
                        while (read < responseLength && (n = client.Read(bodyBuffer, read, responseLength - read)) > 0) read += n;
                        retValue = bodyBuffer;
                    }
                    else
                    {
                        Logger.Error($"Message with type:{type} received a response with no body from service. Response length was:{responseLength}");
                        retValue = null;
                    }
                }
                else
                {
                    Logger.Error($"Message with type:{type} that required response from service failed. ");
                    retValue = null;
                }
            }

            return retValue;
        }
    }
}
