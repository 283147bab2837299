using System.Threading;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.AspNet.Framework.Pipeline.ResponseCapture;

namespace LanlaTra.AspNet.Model.Http
{
    /// <summary>
    /// Defines the contract used to get and set response state.
    /// The instance implementing this interface must interact with the <see cref="AsyncLocal{T}"/> API.
    /// </summary>
    public interface IResponseContext
    {
        ResponseState State { get; set; }
    }

    /// <summary>
    /// Implements an <see cref="AsyncLocal{T}"/> instance for a single data store.
    /// </summary>
    public class ResponseContext : IResponseContext
    {
        private static readonly AsyncLocal<ResponseState> _responseState = new AsyncLocal<ResponseState>();

        public ResponseState State
        {
            get => _responseState.Value;
            set => _responseState.Value = value;
        }
    }
}
