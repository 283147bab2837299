/*
 * Echo request payload; Value stays null until a value is set.
 */
namespace LanlaTra.Ipc.Sdk.Models
{
    public class V1EchoRequestContent: IIpcRequestContent
    {
        public string Value { get; set; }        
    }
}
