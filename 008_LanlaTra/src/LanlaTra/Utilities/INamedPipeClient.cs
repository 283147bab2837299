/*
 * Sends typed byte messages: SendMessage returns nothing, while GetResponseBytesFromService
 * returns the reply bytes.
 */
namespace LanlaTra.Utilities
{
    public interface INamedPipeClient
    {
        void SendMessage(int type, byte[] messageBytes);
        byte[] GetResponseBytesFromService(int type, byte[] messageBytes);
    }
}
