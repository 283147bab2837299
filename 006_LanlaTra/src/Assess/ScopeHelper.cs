/*
 * Marks the assess context as inside a propagator scope for the lifetime of a using block. Only
 * the helper that finds the flag clear sets it, and only that helper clears it on Dispose. Nested
 * helpers therefore leave the flag true until the outermost one ends.
 */
using System;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess
{
    public sealed class ScopeHelper : IDisposable
    {
        private readonly IAssessContext _assessContext;
        private readonly bool _enteredScope;
        private bool _disposed;
        private readonly bool _assessmentEnabled;

        public ScopeHelper(IAssessContext assessContext) : this(assessContext, true)
        {
        }

        public ScopeHelper(IAssessContext assessContext, bool assessmentEnabled)
        {
            _assessmentEnabled = assessmentEnabled;
            _assessContext = assessContext;
            if (assessmentEnabled && !_assessContext.IsInsidePropagatorScope)
            {
                _assessContext.IsInsidePropagatorScope = true;
                // Records ownership of the flag. A helper created while the flag was already set,
                // or with assessment disabled, never changes it.
                _enteredScope = true;
            }
        }

        private void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            // The public Dispose always passes true, and the _disposed check makes a second
            // Dispose call do nothing.
            if (disposing && _assessmentEnabled && _enteredScope)
            {
                _assessContext.IsInsidePropagatorScope = false;
            }

            _disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
