/*
 * Sends typed binary messages to a local service over a named pipe and can read back a
 * length-prefixed reply. Each public call opens a fresh pipe client, and SendMessageToService
 * connects it with a one-second timeout. It then writes one frame: two 4-byte ints in system byte
 * order (message type, then total frame length) followed by the body. GetResponseBytesFromService
 * then reads a 4-byte length and passes the pipe to ReadResponseBody to collect that many bytes.
 * Send failures are logged rather than thrown, and callers see them only as a null reply.
 */
using DalteNo.Logs;
using System;
using System.IO;
using System.IO.Pipes;

namespace LanlaTra.Utilities
{
    public class NamedPipeClient : INamedPipeClient
    {
        private const int ReservedSize = 8; //2 4 byte ints for message type and body length
        private const string ServerStreamName = "TelrarioNamedPipe_637EA7BA";
        /// <summary>
        /// This frame limit includes the header, so a body may be at most 504 bytes. Larger bodies
        /// are rejected before any connection is attempted.
        /// </summary>
        private const int MaxPipeNetworkMessageSize = 512;
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("NamedPipeClient");

        public void SendMessage(int type, byte[] messageBytes)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(ServerStreamName))
            {
                // The send result is discarded, so this caller learns of a failure only through
                // the log.
                SendMessageToService(type, messageBytes, client);
            }
        }

        /// <summary>
        /// Returns true once Connect has succeeded, even if a later step throws anything other than
        /// the semaphore-timeout IOException. Returns false for an oversized body, a failure before
        /// connecting, or that timeout.
        /// </summary>
        private bool SendMessageToService(int type, byte[] messageBytes, NamedPipeClientStream client)
        {
            if (messageBytes.Length + ReservedSize > MaxPipeNetworkMessageSize)
            {
                Logger.Error($"Attempted to send pipe message of type '{type}' that had byte size of '{messageBytes.Length}', which is greater than the maximum allowed size. Message was discarded.");
                return false;
            }
            bool clientConnected = false;
            const int TIMEOUT_IN_MILLISECONDS = 1000;
            try
            {
                client.Connect(TIMEOUT_IN_MILLISECONDS);
                clientConnected = true;
                using (MemoryStream ms = new MemoryStream())
                {
                    // Starting at offset 8 leaves a zero-filled header slot that ToArray includes,
                    // so the header can be filled in place without a second copy.
                    ms.Position = 8;
                    ms.Write(messageBytes, 0, messageBytes.Length);

                    var buffer = ms.ToArray();

                    // Write total byte length to start of buffer
                    var byteLength = (int)ms.Length;

                    WriteIntToBuffer(type, buffer, 0);
                    // The length field counts the header too: a 100-byte body gives a 108-byte
                    // frame, and 108 is written here.
                    WriteIntToBuffer(byteLength, buffer, 4);

                    client.Write(buffer, 0, byteLength);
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
            catch (Exception exc)
            {
                if (exc is IOException)
                {
                    // An IOException with Message "The semaphore timeout period has expired."
                    // has HRESULT -2147024775 (this hex value is 0x80070079).
                    if (exc.HResult == unchecked((int)0x80070079))
                    {
                        // The semaphore timeout period has expired is expected behavior if service does not respond in time
                        Logger.Warn($"IOException sending named pipe message with type: {type}. The semaphore timeout period has expired.");
                        return false;
                    }
                }
                Logger.Error(exc, $"Error during NamedPipeCommunication.SendMessageToService.");
            }
            return clientConnected;
        }

        /// <summary>
        /// Writes an Int32 (int) to the buffer at a specified index in the appropriate byte order for the system
        /// endianness
        /// </summary>
        /// <param name="value">The int to write</param>
        /// <param name="buffer">The byte array to write the int to</param>
        /// <param name="i">The index to write to in the array</param>
        private static void WriteIntToBuffer(int value, byte[] buffer, int i)
        {
            // Bytes are written in the machine's native order, the same order BitConverter.ToInt32
            // uses when the reply length is read back.
            if (BitConverter.IsLittleEndian)
            {
                buffer[i] = (byte)value;
                buffer[i + 1] = (byte)(value >> 8);
                buffer[i + 2] = (byte)(value >> 16);
                buffer[i + 3] = (byte)(value >> 24);
            }
            else
            {
                buffer[i] = (byte)(value >> 24);
                buffer[i + 1] = (byte)(value >> 16);
                buffer[i + 2] = (byte)(value >> 8);
                buffer[i + 3] = (byte)value;
            }
        }

        public byte[] GetResponseBytesFromService(int type, byte[] messageBytes)
        {
            using (NamedPipeClientStream client = new NamedPipeClientStream(ServerStreamName))
            {
                if (SendMessageToService(type, messageBytes, client))
                {
                    byte[] headerBuffer = new byte[4];

                    client.Read(headerBuffer, 0, 4);
                    int responseLength = BitConverter.ToInt32(headerBuffer, 0);
                    // A zero or negative length means no usable body, so no body read is
                    // attempted.
                    if (responseLength <= 0)
                    {
                        Logger.Error($"Message with type:{type} received a response with no body from service. Response length was:{responseLength}");
                        return null;
                    }

                    byte[] dataBuffer = ReadResponseBody(client, responseLength);

                    return dataBuffer;
                }
            }
            Logger.Error($"Message with type:{type} that required response from service failed. ");
            return null;
        }

        private static byte[] ReadResponseBody(Stream stream, int length)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // The chunk is capped at 4096 bytes. A 10000-byte reply is read as 4096, 4096 and
                // 1808 bytes when each Read fills its request.
                byte[] chunk = new byte[Math.Min(length, 4096)];
                int remaining = length;
                while (remaining > 0)
                {
                    int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
                    // If the pipe ends early, the loop stops and returns only the bytes received,
                    // which can be fewer than the announced length.
                    if (read <= 0)
                    {
                        break;
                    }
                    ms.Write(chunk, 0, read);
                    remaining -= read;
                }
                return ms.ToArray();
            }
        }
    }
}
