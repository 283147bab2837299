using System;
using System.IO;
using System.IO.Pipes;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Tray
{
    /// <summary>
    /// Client class that can be use to send messages to named pipe server.
    /// </summary>
    public class NamedPipeClient : INamedPipeClient
    {
        /// <summary>
        /// The header takes 8 bytes: the message type in bytes 0 to 3, then the total frame length
        /// in bytes 4 to 7.
        /// </summary>
        private const int ReservedSize = 8;

        private static readonly ILogger Logger = NLogManager.CreateLogger("NamedPipeClient");

        /// <summary>
        /// Sends the message to named pipe server.
        /// </summary>
        /// <param name="type">Message type.</param>
        /// <param name="messageBytes">Message to send.</param>
        public void SendMessage(int type, byte[] messageBytes)
        {
            using (var client = new NamedPipeClientStream("TelrarioNamedPipe_637EA7BA"))
            {
                SendMessageToService(type, messageBytes, client);
            }
        }

        /// <summary>
        /// Attempts to connect to named pipe server using specified client. 
        /// </summary>
        /// <param name="type">The type of the message to send.</param>
        /// <param name="messageBytes">The message data to send.</param>
        /// <param name="client">The named pipe client class he will used to send message.</param>
        private bool SendMessageToService(int type, byte[] messageBytes, NamedPipeClientStream client)
        {
            // Frames are capped at 512 bytes, so the body may be at most 504 bytes.
            if (messageBytes.Length + ReservedSize > 512)
            {
                Logger.Error($"Attempted to send pipe message of type '{type}' that had byte size of '{messageBytes.Length}', which is greater than the maximum allowed size. Message was discarded.");
                return false;
            }

            // Reports only whether Connect succeeded. A failed write after connecting still
            // returns true.
            var connected = false;
            try
            {
                // Waits at most 1000 ms for the server. A timeout is caught below as
                // TimeoutException.
                client.Connect(1000);
                connected = true;

                byte[] data;
                int size;

                using (var ms = new MemoryStream())
                {
                    // Skip the length position so we can put the data in there after we know the length of the full content
                    // https://docs.microsoft.com/en-us/dotnet/standard/io/memorystream-buffers-in-the-middle
                    // "The following code example initializes the buffer by writing from the beginning of the stream, and then retrieves the buffer by calling ToArray."
                    ms.Position = ReservedSize;

                    ms.Write(messageBytes, 0, messageBytes.Length);
                    data = ms.ToArray();
                    // The size includes the 8 header bytes. For example, a 100-byte body gives a
                    // size of 108.
                    size = (int)ms.Length;
                }

                WriteIntToBuffer(type, data, 0);
                WriteIntToBuffer(size, data, 4);
                // Data and size hold the same count, so the whole frame goes out in one write.
                client.Write(data, 0, size);
                client.Flush();
            }
            catch (System.IO.FileNotFoundException)
            {
                Logger.Warn($"FileNotFoundException sending named pipe message with type: {type}. Service may not be running.");
            }
            catch (TimeoutException)
            {
                Logger.Warn($"TimeoutException sending named pipe message with type: {type}");
            }
            catch (Exception e)
            {
                // This HResult is matched to log the semaphore-timeout wording at warning level
                // rather than as an error.
                if (e is IOException && e.HResult == -2147024775)
                {
                    Logger.Warn($"IOException sending named pipe message with type: {type}. The semaphore timeout period has expired.");
                }
                else
                {
                    Logger.Error(e, $"Error during NamedPipeCommunication.SendMessageToService.");
                }
            }
            return connected;
        }

        /// <summary>
        /// Writes the value in little-endian order on little-endian hosts and in big-endian order
        /// otherwise, matching the host's byte order.
        /// </summary>
        private static void WriteIntToBuffer(int value, byte[] buffer, int i)
        {
            if (BitConverter.IsLittleEndian)
            {
                buffer[i] = (byte)value;
                buffer[i + 1] = (byte)(value >> 8);
                buffer[i + 2] = (byte)(value >> 16);
                buffer[i + 3] = (byte)(value >> 24);

                return;
            }

            // If big endian current platform, flip bytes
            buffer[i] = (byte)(value >> 24);
            buffer[i + 1] = (byte)(value >> 16);
            buffer[i + 2] = (byte)(value >> 8);
            buffer[i + 3] = (byte)value;
        }

        /// <summary>
        /// Returns null when the connection fails or the reply length is not positive.
        /// </summary>
        public byte[] GetResponseBytesFromService(int type, byte[] messageBytes)
        {
            byte[] buffer = null;
            using (var client = new NamedPipeClientStream("TelrarioNamedPipe_637EA7BA"))
            {
                var isConnected = SendMessageToService(type, messageBytes, client);
                if (isConnected)
                {
                    // The reply starts with a 4-byte length, which is half of the send header.
                    var headerLengthBuffer = new byte[ReservedSize / 2];

                    client.Read(headerLengthBuffer, 0, ReservedSize / 2);
                    // ToInt32 reads the length in host byte order, the same order WriteIntToBuffer
                    // uses.
                    var responseLength = BitConverter.ToInt32(headerLengthBuffer, 0);

                    if (responseLength <= 0)
                    {
                        Logger.Error($"Message with type:{type} received a response with no body from service. Response length was:{responseLength}");
                        return null;
                    }
                    var newBuffer = new byte[responseLength];
                    // A single Read may return fewer bytes than asked for, so reading continues
                    // until the buffer is full or the stream ends.
                    int read = 0, n;
                    while (read < responseLength && (n = client.Read(newBuffer, read, responseLength - read)) > 0) read += n;
                    buffer = newBuffer;
                }
                else
                    Logger.Error($"Message with type:{type} that required response from service failed. ");
            }


            return buffer;
        }
    }
}
