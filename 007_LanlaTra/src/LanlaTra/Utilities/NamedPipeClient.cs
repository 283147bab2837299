/*
 * Sends framed messages over a named pipe on the local machine and can read back a reply on the
 * same connection. SendMessage and GetResponseBytesFromService each open their own client stream
 * and pass it to SendMessageToService, which checks the size, connects, builds the frame and
 * writes it. A frame is an 8-byte header (type, then frame length) followed by the payload.
 * Failures are logged, not thrown.
 */
using System;
using System.IO;
using System.IO.Pipes;
using NLog;

using DalteNo.Logs;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// This is a utility class to interface over the named pipe
    /// for communicating with the Windows service.
    /// </summary>
    public class NamedPipeClient : INamedPipeClient
    {
        /// <summary>
        /// Header bytes ahead of the payload: four for the type, four for the length.
        /// </summary>
        private const int ReservedSize = 8;

        private static readonly ILogger Logger = NLogManager.CreateLogger("NamedPipeClient");

        public void SendMessage(int type, byte[] messageBytes)
        {
            // The stream is disposed right after the send, so no reply is read here.
            using (var client = new NamedPipeClientStream("TelrarioNamedPipe_637EA7BA"))
                SendMessageToService(type, messageBytes, client);
        }

        private bool SendMessageToService(int type, byte[] messageBytes, NamedPipeClientStream client)
        {
            // The cap covers header plus payload, so payloads may be at most 504 bytes; a 505-byte
            // payload is logged and dropped before any connection attempt.
            if (messageBytes.Length + ReservedSize > 512)
            {
                Logger.Error(string.Format("Attempted to send pipe message of type '{0}' that had byte size of '{1}', " +
                                           "which is greater than the maximum allowed size. Message was discarded.",
                                            type, messageBytes.Length));
                return false;
            }

            var success = false;
            try
            {
                // Waits up to 1000 ms for the server; expiry raises the TimeoutException handled
                // below.
                client.Connect(1000);
                // The flag records a completed connection; exceptions thrown after this point are
                // logged but leave it true.
                success = true;
                // Starting at position 8 makes the first write zero-fill the header slots, which
                // are overwritten after ToArray.
                using (var buffer = new MemoryStream { Position = ReservedSize })
                {
                    buffer.Write(messageBytes, 0, messageBytes.Length);
                    byte[] messageLengthBuffer;
                    int contentLength;

                    messageLengthBuffer = buffer.ToArray();
                    // This length includes the header: a 100-byte payload gives 108, used both as
                    // the stored length field and as the byte count written.
                    contentLength = (int)buffer.Length;
                    // Store type in first 4 bytes
                    WriteIntToBuffer(type, messageLengthBuffer, 0);
                    // Store length of message in the second 4 bytes
                    WriteIntToBuffer(contentLength, messageLengthBuffer, 4);

                    client.Write(messageLengthBuffer, 0, contentLength);
                    client.Flush();
                }
            }
            catch (FileNotFoundException)
            {
                Logger.Warn($"FileNotFoundException sending named pipe message with type: {type}. Service may not be running.");
            }
            catch (TimeoutException)
            {
                Logger.Warn($"TimeoutException sending named pipe message with type: {type}");
            }
            catch (Exception e)
            {
                // -2147024775 is ERROR_SEM_TIMEOUT
                if (e is IOException && e.HResult == -2147024775)
                {
                    Logger.Warn($"IOException sending named pipe message with type: {type}. " +
                                "The semaphore timeout period has expired.");
                }
                else
                {
                    // Any other exception is logged as an error and swallowed; callers see only
                    // the returned flag.
                    Logger.Error(e, "Error during NamedPipeCommunication.SendMessageToService.");
                }
            }

            return success;
        }

        /// <summary>
        /// Writes an int into four bytes of the buffer, starting at the given index.
        /// </summary>
        private static void WriteIntToBuffer(int value, byte[] buffer, int index)
        {
            // Bytes follow the machine's native order, as BitConverter does; on little-endian
            // hardware 0x01020304 is stored as 04 03 02 01.
            if (BitConverter.IsLittleEndian)
            {
                buffer[index] = (byte)value;
                buffer[index + 1] = (byte)(value >> 8);
                buffer[index + 2] = (byte)(value >> 16);
                buffer[index + 3] = (byte)(value >> 24);
            }
            else
            {
                buffer[index] = (byte)(value >> 24);
                buffer[index + 1] = (byte)(value >> 16);
                buffer[index + 2] = (byte)(value >> 8);
                buffer[index + 3] = (byte)value;
            }
        }

        /// <summary>
        /// Synchronously sends a message to the service over the pipe and waits for the response.
        /// </summary>
        public byte[] GetResponseBytesFromService(int type, byte[] messageBytes)
        {
            byte[] responseBytes = null;
            using (var client = new NamedPipeClientStream("TelrarioNamedPipe_637EA7BA"))
            {
                // The reply is read only after a successful send; otherwise null is returned.
                if (SendMessageToService(type, messageBytes, client))
                {
                    // Read response
                    var messageLengthBytes = new byte[4];
                    client.Read(messageLengthBytes, 0, 4);
                    // The reply's 4-byte prefix, decoded in native byte order, gives the length of
                    // the body that follows it.
                    var messageLength = BitConverter.ToInt32(messageLengthBytes, 0);
                    if (messageLength > 0)
                    {
                        var contentBytes = new byte[messageLength];
                        int read = 0, n;
                        while (read < messageLength && (n = client.Read(contentBytes, read, messageLength - read)) > 0) read += n;
                        responseBytes = contentBytes;
                    }
                    else
                    {
                        // A zero or negative length counts as no body and yields null.
                        Logger.Error($"Message with type:{type} received a response with no body from service. " +
                                     $"Response length was:{messageLength}");
                        responseBytes = null;
                    }
                }
                else
                {
                    Logger.Error($"Message with type:{type} that required response from service failed. ");
                    responseBytes = null;
                }

            }
            return responseBytes;
        }
    }
}
