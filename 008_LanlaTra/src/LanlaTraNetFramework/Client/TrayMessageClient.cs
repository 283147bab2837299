/*
 * Sends tray application updates over a named pipe: each update is serialised to UTF-8 JSON bytes
 * and passed to the pipe client under message type 11.
 */
using System.Text;
using LanlaTra.Utilities;
using DalteNo.SensorsMessages;
using DalteNo.Serialization;
using LanlaTra;
using LanlaTra.Tray;

namespace LanlaTraNetFramework.Client 
{
    public class TrayMessageClient : ITrayMessageClient
    {
        private readonly INamedPipeClient _pipeClient;
        
        public TrayMessageClient(INamedPipeClient pipeClient)
        {
            _pipeClient = pipeClient;
        }
        public void SendAppUpdate(TrayAppUpdate update)
        {
            byte[] updateBytes = JsonUtil.SerializeToBytes(update, Encoding.UTF8);
            _pipeClient.SendMessage(11, updateBytes);
        }
    }
}
