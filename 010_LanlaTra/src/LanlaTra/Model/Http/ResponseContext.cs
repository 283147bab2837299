/*
 * Keeps one ResponseState per async flow in a static AsyncLocal, so every ResponseContext instance
 * shares the same storage but each async path sees its own value.
 */
using System.Threading;

namespace LanlaTra.Model.Http
{
    public interface IResponseContext
    {
        ResponseState State { get; set; }
    }

    public class ResponseContext : IResponseContext
    {
        private static readonly AsyncLocal<ResponseState> _responseState = new AsyncLocal<ResponseState>();

        public ResponseState State
        {
            get { return _responseState.Value; }
            set { _responseState.Value = value; }
        }
    }
}
