/*
 * Raises IsInsidePropagatorScope on an assess context for the span of a using block and lowers it
 * on Dispose, but only when this instance was the one that raised it. A helper created while the
 * flag is already up, or with assessmentEnabled false, leaves the flag alone, so a nested helper
 * does not end an outer scope.
 */
using System;
using LanlaTra.Model;

namespace LanlaTra
{
    /// <summary>
    /// Specify IsInsidePropagatorScope. This can then be appropriately disposed.
    /// </summary>
    public sealed class ScopeHelper : IDisposable
    {
        private readonly IAssessContext _assessContext;
        private readonly bool _enteredScope;
        private bool _disposed;
        private readonly bool _assessmentEnabled;

        public ScopeHelper(IAssessContext assessContext)
            : this(assessContext, true)
        {
        }

        public ScopeHelper(IAssessContext assessContext, bool assessmentEnabled)
        {
            _assessmentEnabled = assessmentEnabled;
            _assessContext = assessContext;
            if (assessmentEnabled && !_assessContext.IsInsidePropagatorScope)
            {
                _assessContext.IsInsidePropagatorScope = true;
                _enteredScope = true;
            }
        }
        private void Dispose(bool disposing)
        {
            // Later Dispose calls return here, so the flag is lowered at most once.
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (_assessmentEnabled && _enteredScope)
                {
                    _assessContext.IsInsidePropagatorScope = false;
                }
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
