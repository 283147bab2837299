/*
 * Ping reply payload; Result stays null until a value is set.
 */
namespace LanlaTra.Ipc.Sdk.Models
{
    public class V1PingResponseContent: IIpcResponseContent
    {
        public string Result { get; set; }        
    }
}
