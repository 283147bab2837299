/*
 * Echo reply payload; Result stays null until a value is set.
 */
namespace LanlaTra.Ipc.Sdk.Models
{
    public class EchoResponseContent: IIpcResponseContent
    {
        public string Result { get; set; }        
    }
}
