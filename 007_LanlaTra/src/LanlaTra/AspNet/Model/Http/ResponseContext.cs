using System.Threading;
using LanlaTra.Model;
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

    /// <summary>
    /// The object that should be stored per logical thread in the <see cref="AsyncLocal{T}"/> API.
    /// </summary>
    public class ResponseState
    {
        /// <summary>
        /// Represents an empty <see cref="ResponseCaptureDecision"/>. Assigned to
        /// <see cref="CaptureDecision"/> by default so a default constructed <see cref="ResponseState"/>
        /// is guaranteed to be a valid <see cref="ResponseCaptureDecision"/> instance.
        /// </summary>
        private static readonly ResponseCaptureDecision _noAnalysisDecision = new ResponseCaptureDecision(false, false, false);

        public ResponseDefinition Response { get; set; }

        public bool IsBodyCapturedFromFilter { get; set; }

        public IResponseCaptureFilter Filter { get; set; }

        public ResponseCaptureDecision CaptureDecision { get; set; } = _noAnalysisDecision;
    }
}
