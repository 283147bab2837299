using System;
using System.IO;
using System.IO.Pipes;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Client
{
	public class NamedPipeClient : INamedPipeClient
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("NamedPipeClient");
		private const int ReservedSize = 8;
		private const int MaxMessageSize = 512;
		private const string PipeName = "TelrarioNamedPipe_637EA7BA";

		public void SendMessage(int type, byte[] messageBytes)
		{
			using (var client = new NamedPipeClientStream(PipeName))
			{
				SendMessageToService(type, messageBytes, client);
			}
		}

		private bool SendMessageToService(int type, byte[] messageBytes, NamedPipeClientStream client)
		{
			// The size check counts the 8-byte header, so a payload may be at most 504 bytes.
			var messageSize = messageBytes.Length + ReservedSize;
			if (messageSize > MaxMessageSize)
			{
				Logger.Error($"Attempted to send pipe message of type '{type}' that had byte size of " +
				             $"'{messageBytes.Length}', which is greater than the maximum allowed size. Message was discarded.");

				return false;
			}

			var wasDelivered = false;

			try
			{
				// Waits at most 1000 ms for the pipe server before a TimeoutException.
				client.Connect(1000); // timeout
				// Set right after connecting, so a failure while writing still returns true.
				wasDelivered = true;

				// Write to memory stream first.
				int dataLength;
				byte[] messageBuffer;

				using (var memStream = new MemoryStream())
				{
					// The first 8 bytes stay zero here and are filled with type and length below.
					memStream.Position = ReservedSize; // message bytes will be written at a "byte[8]" offset.
					memStream.Write(messageBytes, 0, messageBytes.Length);

					// dataLength includes the header, e.g. a 100-byte payload gives 108, and this
					// total is what the length field carries.
					dataLength = (int) memStream.Length;
					messageBuffer = memStream.ToArray();
				}

				WriteIntToBuffer(type, messageBuffer, 0);
				WriteIntToBuffer(dataLength, messageBuffer, 4);

				// Write to client.
				client.Write(messageBuffer, 0, dataLength);

				client.Flush();
			}
			catch (FileNotFoundException)
			{
				Logger.Warn($"FileNotFoundException sending named pipe message with type: {type}. Service may not be running.");
			}
			catch (TimeoutException)
			{
				Logger.Warn($"TimeoutException sending named pipe message with type: {type}");
			}
			catch (Exception ex)
			{
				// This HRESULT is the semaphore timeout; it is logged as a warning rather than an
				// error.
				if (ex is IOException && ex.HResult == -2147024775)
				{
					Logger.Warn($"IOException sending named pipe message with type: {type}. The semaphore timeout period has expired.");
				}
				else
				{
					Logger.Error(ex, "Error during NamedPipeCommunication.SendMessageToService.");
				}
			}

			return wasDelivered;
		}

		/// <summary>
		/// Writes value in the machine's byte order, the same order BitConverter.ToInt32 reads
		/// replies in.
		/// </summary>
		private static void WriteIntToBuffer(int value, byte[] buffer, int i)
		{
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

		/// <summary>
		/// Sends a message to the agent service. If the server is expected to send a response, this will handle retrieving the response as well.
		/// </summary>
		/// <param name="type">The structure type to pass to the Agent Service</param>
		/// <param name="messageBytes">The bytes of the structure to send to the service</param>
		/// <returns>The response bytes, or null if there was no response.</returns>
		public byte[] GetResponseBytesFromService(int type, byte[] messageBytes)
		{
			using (var client = new NamedPipeClientStream(PipeName))
			{
				var delivered = SendMessageToService(type, messageBytes, client);

				//if there was a response expected now wait for it and return it.
				if (delivered)
				{
					{
						//read in the size of the response from the service.
						var responseSizeBytes = new byte[4];
						// Read may return fewer bytes than requested; the count is not checked, so
						// a short read leaves zeros in the buffer.
						client.Read(responseSizeBytes, 0, 4);
						var responseSize = BitConverter.ToInt32(responseSizeBytes, 0);

						//if the response was null or zero bytes, break out here.
						if (responseSize <= 0)
						{
							Logger.Error($"Message with type:{type} received a response with no body from service. Response length was:{responseSize}");
							return null;
						}

						//read the response from the service and return it.
						var responseBytes = new byte[responseSize];
						int read = 0, n;
						while (read < responseSize && (n = client.Read(responseBytes, read, responseSize - read)) > 0) read += n;
						return responseBytes;
					}
				}
				else
				{
					Logger.Error($"Message with type:{type} that required response from service failed. ");
					return null;
				}
			}
		}
	}
}
