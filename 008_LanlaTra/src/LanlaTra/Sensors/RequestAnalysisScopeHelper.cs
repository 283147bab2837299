/*
 * Sets the request context's analysis flag to true for as long as the returned scope lives, then
 * puts the earlier value back on dispose. If the capture decision says not to analyze, the scope
 * changes nothing at start or at dispose.
 */
using System;
using LanlaTra.Model.Http;

namespace LanlaTra.Sensors
{
	public class RequestAnalysisScopeHelper
	{
		private readonly IRequestContext _requestContext;

		public RequestAnalysisScopeHelper(IRequestContext requestContext)
		{
			_requestContext = requestContext;
		}

		public IDisposable StartAssessRequestScope(ResponseCaptureDecision captureDecision)
		{
			// Start runs before the scope is handed back. This fills _originalState, so that
			// Dispose restores the value that was really there.
			var disposableScope = new DisposableScope(_requestContext, captureDecision.ShouldAnalyzeRequest);

			disposableScope.Start();

			return disposableScope;
		}

		private class DisposableScope : IDisposable
		{
			private readonly IRequestContext _requestContext;
			private readonly bool _shouldScope;
			/// <summary>
			/// Only holds a value when _shouldScope is true. It stays false until Start captures
			/// it.
			/// </summary>
			private bool _originalState;
			private bool _originalStateRestored;

			public DisposableScope(IRequestContext requestContext, bool shouldScope)
			{
				_requestContext = requestContext;
				_shouldScope = shouldScope;
			}

			public void Start()
			{
				if (!_shouldScope)
				{
					return;
				}

				_originalState = _requestContext.ShouldRequestBeAnalyzed;
				_requestContext.ShouldRequestBeAnalyzed = true;
			}

			public void Dispose()
			{
				// The restored flag makes a second Dispose call do nothing. Without it, a later
				// change to the flag would be overwritten by the stale saved value.
				if (!_shouldScope || _originalStateRestored)
				{
					return;
				}

				_requestContext.ShouldRequestBeAnalyzed = _originalState;
				_originalStateRestored = true;
			}
		}
	}
}
