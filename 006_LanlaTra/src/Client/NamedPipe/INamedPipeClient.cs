/*
 * Named pipe client contract with one-way sends, as messages or raw bytes, and requests whose
 * reply comes back as a string or bytes.
 */
using DalteNo.SensorsMessages;

namespace LanlaTra.Client.NamedPipe
{
    public interface INamedPipeClient
    {
        void SendMessage(SensorMessage message);

        string GetResponseFromService(SensorMessage message);

        byte[] GetResponseBytesFromService(SensorMessage message);

        void SendMessageBytes(byte[] messageBytes);
    }
}
