using System.Collections.Concurrent;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess;
using LanlaTra.Product.Protect.Rules;

namespace LanlaTra
{
    /// <inheritdoc cref="IThreadData"/>
    public class ThreadData : IThreadData
    {
        /// <inheritdoc cref="IThreadData.ShouldThreadBeAnalyzed"/>
        public bool ShouldThreadBeAnalyzed { get; set; } = false;

        /// <inheritdoc cref="IThreadData.Request"/>
        public RequestData Request { get; set; } = null;

        /// <inheritdoc cref="IThreadData.RequestActivity"/>
        public RequestActivity RequestActivity { get; set; } = null;

        /// <inheritdoc cref="IThreadData.ResponseState"/>
        public ResponseState ResponseState { get; set; } = null;

        /// <inheritdoc cref="IThreadData.AssessContext"/>
        public IAssessContext AssessContext { get; set; } = null;

        /// <inheritdoc cref="IThreadData.ProtectContext"/>
        public IProtectContext ProtectContext { get; set; }
    }

    /// <summary>
    /// An instance of IThreadData that holds nothing: every getter returns
    /// its default and every setter is ignored.
    /// </summary>
    public class DummyThreadData : IThreadData
    {
        /// <summary>
        /// One shared instance is enough because it holds no state.
        /// </summary>
        public static readonly IThreadData Instance = new DummyThreadData();

        /// <summary>
        /// The setter discards the value, so code given this instance never sees analysis switched
        /// on.
        /// </summary>
        public bool ShouldThreadBeAnalyzed { get => false; set { } }

        public RequestData Request { get => null; set { } }

        public RequestActivity RequestActivity { get => null; set { } }

        public ResponseState ResponseState { get => null; set { } }

        /// <summary>
        /// AssessContext is always null here, so assessment rules that need a trace map never run
        /// against this instance.
        /// </summary>
        public IAssessContext AssessContext { get => null; set { } }

        public IProtectContext ProtectContext { get => null; set { } }
    }
}
