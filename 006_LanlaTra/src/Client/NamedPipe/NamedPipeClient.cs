using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using ProtoBuf;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using LanlaTra.Client;

namespace LanlaTra.Client.NamedPipe
{
    /// <summary>
    ///     Named pipe client.  This should be used internally only by the NamedPipeMessageClient class.
    /// </summary>
    public class NamedPipeClient : INamedPipeClient
    {
        private string _pipeName;

        public NamedPipeClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        ///     Sends the message to the Telrario Service.
        /// </summary>
        public void SendMessage(SensorMessage message)
        {
            if (message == null)
            {
                return;
            }

            // A new pipe connection is opened for every message and disposed after one write.
            using (var pipeClient = new NamedPipeClientStream(_pipeName))
            {
                SendMessageToService(message, pipeClient);
            }
        }

        private static bool SendMessageToService(SensorMessage message, NamedPipeClientStream client)
        {
            bool connected = false;
            try
            {
                // The connection attempt waits up to 1000 ms and throws on timeout; the exception
                // is logged and false is returned.
                client.Connect(1000);
                connected = true;
                if (connected)
                {
                    using (var stream = new MemoryStream())
                    {
                        // The first 8 bytes are left free for a header: the message type and then
                        // the total length.
                        stream.Position = 8;
                        Serializer.Serialize(stream, message.Payload);
                        // Get the byte array...
                        byte[] buffer = stream.ToArray();
                        // len counts the whole buffer, the 8 header bytes included.
                        int len = (int)stream.Length;

                        // Write the message type to the buffer (using the first 4 bytes of the buffer)...                            
                        WriteIntToBuffer((int)message.Type, buffer, 0);

                        // Write the byte array length to the buffer so the named pipe server side knows how many bytes to read...
                        WriteIntToBuffer(len, buffer, 4);

                        // Write the data...
                        client.Write(buffer, 0, len);
                    }
                    client.Flush();
                }
            }
            catch (Exception e)
            {
                Logging.LogError($"Error during NamedPipeCommunication.SendMessageToService. Message: {message.Type} Exception: {e}.");
            }

            return connected;
        }

        private static void WriteIntToBuffer(int value, byte[] buffer, int i)
        {
            // Bytes are written in host order, so the receiver must use the same byte order.
            if (BitConverter.IsLittleEndian)
            {
                // little endian order - least significant byte first
                buffer[i] = (byte)value;
                buffer[i + 1] = (byte)(value >> 8);
                buffer[i + 2] = (byte)(value >> 16);
                buffer[i + 3] = (byte)(value >> 24);
            }
            else
            {
                //  big endian order - most significant byte first
                buffer[i] = (byte)(value >> 24);
                buffer[i + 1] = (byte)(value >> 16);
                buffer[i + 2] = (byte)(value >> 8);
                buffer[i + 3] = (byte)(value);
            }
        }

        /// <summary>
        ///     Sends the message to the Telrario Service and returns the response.
        /// </summary>
        public string GetResponseFromService(SensorMessage message)
        {
            string response = string.Empty;

            using (var pipeClient = new NamedPipeClientStream(_pipeName))
            {
                if (SendMessageToService(message, pipeClient))
                {
                    var bytes = new byte[4]; // 4 bytes for length prefix an int
                    pipeClient.Read(bytes, 0, 4);
                    // The reply prefix counts UTF-16 characters, so 5 characters means 10 bytes to
                    // read.
                    int len = BitConverter.ToInt32(bytes, 0) * sizeof(char);
                    var rdbuf = new byte[len];
                    // A single Read may return fewer bytes than requested, so reading continues
                    // until the buffer is full or the stream ends.
                    int read = 0, n;
                    while (read < len && (n = pipeClient.Read(rdbuf, read, len - read)) > 0) read += n;
                    response = Encoding.Unicode.GetString(rdbuf);
                }
                else
                {
                    Logging.LogError("Message that required response from service failed. ");
                }
            }

            return response;
        }

        /// <summary>
        ///     Sends the message to the Telrario Service and returns the response as an array of bytes.
        /// </summary>
        public byte[] GetResponseBytesFromService(SensorMessage message)
        {
            byte[] ret = null;

            using (var pipeClient = new NamedPipeClientStream(_pipeName))
            {
                if (SendMessageToService(message, pipeClient))
                {
                    var bytes = new byte[4]; // 4 bytes for length prefix an int
                    pipeClient.Read(bytes, 0, 4);
                    // Here the prefix is a raw byte count, unlike the character count in
                    // GetResponseFromService.
                    int len = BitConverter.ToInt32(bytes, 0);
                    var rdbuf = new byte[len];
                    int read = 0, n;
                    while (read < len && (n = pipeClient.Read(rdbuf, read, len - read)) > 0) read += n;
                    ret = rdbuf;
                }
                else
                {
                    Logging.LogError("Message that required response from service failed. ");
                }
            }

            return ret;
        }

        /// <summary>
        ///     Sends the array of bytes as a message to the Telrario Service.
        /// </summary>
        public void SendMessageBytes(byte[] messageBytes)
        {
            using (var pipeClient = new NamedPipeClientStream(_pipeName))
            {
                try
                {
                    pipeClient.Connect(1000);
                    // Raw bytes are written as they are, with no header added, so the caller must
                    // supply any framing.
                    pipeClient.Write(messageBytes, 0, messageBytes.Length);

                    pipeClient.Flush();
                }
                catch (Exception e)
                {
                    Logging.LogError($"Error during NamedPipeCommunication.SendMessageBytes.  Error: {e}");
                }
            }
        }
    }
}
