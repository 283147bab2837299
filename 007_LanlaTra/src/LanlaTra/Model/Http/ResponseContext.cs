/*
 * Stores a ResponseState per async flow through AsyncLocal, so the value follows awaits within
 * that flow.
 */
using System.Threading;

namespace LanlaTra.Model.Http
{
    public class ResponseContext: IResponseContext
    {
        private static readonly AsyncLocal<ResponseState> _responseState = new AsyncLocal<ResponseState>();
        
        public ResponseState State 
        {
            get => _responseState.Value;
            set => _responseState.Value = value;
        }
    }
}
