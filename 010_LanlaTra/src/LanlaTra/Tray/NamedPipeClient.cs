/*
 * Sends typed messages over a named pipe to a local service, with an optional reply. Each message
 * is framed as an eight-byte header (type, then total length, both four-byte integers in host byte
 * order) followed by the payload. SendMessage only writes, while GetResponseBytesFromService
 * writes through the same connection and then reads a four-byte length and that many reply bytes.
 * Each call opens its own pipe connection and disposes it when done.
 */
using System;
using System.IO;
using System.IO.Pipes;
using DalteNo.Logs;
using LanlaTra.Utilities;
using NLog;

namespace LanlaTra.Tray
{
    public class NamedPipeClient : INamedPipeClient
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("NamedPipeClient");
        private const string PipeName = "TelrarioNamedPipe_637EA7BA";
        private const int MaxSize = 512;
        /// <summary>
        /// Header bytes placed in front of the payload; with MaxSize at 512 the payload may be at
        /// most 504 bytes.
        /// </summary>
        private const int ReservedSize = 8;
        
        public void SendMessage(int type, byte[] messageBytes)
        {
            using NamedPipeClientStream client = new NamedPipeClientStream(PipeName);
            SendMessageToService(type, messageBytes, client);
        }

        private bool SendMessageToService(int type, byte[] messageBytes, NamedPipeClientStream client)
        {
            // Oversized payloads are logged and dropped before connecting, and the method returns
            // false.
            if (messageBytes.Length + ReservedSize > MaxSize)
            {
                Logger.Error($"Attempted to send pipe message of type '{type}' that had byte size of " +
                             $"'{messageBytes.Length}', which is greater than the maximum allowed size. Message was discarded.");
                return false;
            }

            // The result reflects only whether Connect returned within its one-second timeout;
            // exceptions from the later write steps are logged but leave it as it was.
            bool successfulSend = false;

            try
            {
                client.Connect(1000);
                successfulSend = true;

                byte[] buffer;
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    // Starting at position 8 leaves the header zero-filled, so ToArray yields the
                    // payload length plus eight: a 100-byte payload gives a 108-byte buffer.
                    memoryStream.Position = ReservedSize;
                    memoryStream.Write(messageBytes, 0, messageBytes.Length);
                    buffer = memoryStream.ToArray();
                }

                // The length written into the header counts the header itself, 108 in that
                // example.
                int messageLength = buffer.Length;
                // 1. write the type (int) to the buffer
                WriteIntToBuffer(type, buffer, 0);
                // 2. write message length to buffer
                WriteIntToBuffer(messageLength, buffer, 4);
                // 3. write the buffer and flush to the service, we are not expecting a response
                client.Write(buffer, 0, messageLength);
                client.Flush();
            }
            catch (FileNotFoundException)
            {
                Logger.Warn($"FileNotFoundException sending named pipe message with type: " +
                    $"{type}. Service may not be running.");
            }
            catch (TimeoutException)
            {
                Logger.Warn($"TimeoutException sending named pipe message with type: {type}");
            }
            catch (Exception e)
            {
                // Only this one IOException HResult is downgraded to a warning, worded as a
                // semaphore timeout; every other exception is logged as an error.
                if (e is IOException && e.HResult == -2147024775)
                {
                    Logger.Warn($"IOException sending named pipe message with type: {type}. The semaphore timeout period has expired.");
                }
                else
                {
                    Logger.Error(e, "Error during NamedPipeCommunication.SendMessageToService.");
                }
            }
            return successfulSend;
        }

        /// <summary>
        /// Writes the value in the machine's own byte order, the same order BitConverter.ToInt32
        /// reads the reply length with; on a little-endian machine 108 becomes 6C 00 00 00 at the
        /// given offset.
        /// </summary>
        private static void WriteIntToBuffer(int value, byte[] buffer, int i)
        {
            if (!BitConverter.IsLittleEndian)
            {
                buffer[i] = (byte)(value >> 24);
                buffer[i + 1] = (byte)(value >> 16);
                buffer[i + 2] = (byte)(value >> 8);
                buffer[i + 3] = (byte)value;
            }
            else
            {
                buffer[i] = (byte)value;
                buffer[i + 1] = (byte)(value >> 8);
                buffer[i + 2] = (byte)(value >> 16);
                buffer[i + 3] = (byte)(value >> 24);
            }
        }

        /// <summary>
        /// Returns null when sending fails or the reply length is zero or negative; otherwise the
        /// reply bytes, read from the connection the request went out on.
        /// </summary>
        public byte[] GetResponseBytesFromService(int type, byte[] messageBytes)
        {
            byte[] response = null;

            using (NamedPipeClientStream client = new NamedPipeClientStream(PipeName))
            {
                if (SendMessageToService(type, messageBytes, client))
                {
                    // read the response length
                    byte[] responseLength = new byte[4];
                    int read = client.Read(responseLength, 0, 4);

                    // read the response
                    int length = BitConverter.ToInt32(responseLength, 0);
                    if (length > 0)
                    {
                        byte[] responseBytes = new byte[length];
                        // A single Read may return fewer bytes than asked for, so read until full.
                        int done = 0, n;
                        while (done < length && (n = client.Read(responseBytes, done, length - done)) > 0) done += n;
                        response = responseBytes;
                    }
                    else
                    {
                        Logger.Error($"Message with type:{type} received a response with no body " +
                                     $"from service. Response length was:{length}");
                        response = null;
                    }
                }
                else
                {
                    Logger.Error($"Message with type:{type} that required response from service failed. ");
                    response = null;
                }
            }

            return response;
        }
    }
}
