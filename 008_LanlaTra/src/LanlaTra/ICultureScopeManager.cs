using System;
using System.Globalization;

namespace LanlaTra
{
    /// <summary>
    /// Temporarily switches the current thread's culture. Always dispose the returned object on the
    /// same thread, for example in a using block, so the previous CurrentCulture and
    /// CurrentUICulture are put back.
    /// </summary>
    public interface ICultureScopeManager
    {
        /// <summary>
        /// Applies the desired culture to the current thread temporarily until the returned IDisposable object is disposed, at which point the previous Thread.CurrentThread.CurrentCulture and Thread.CurrentThread.CurrentUICulture are put back on the current thread.
        /// </summary>
        IDisposable ApplyCulture(CultureInfo desiredCulture);

        /// <summary>
        /// Applies the culture on the current thread that the agent was loaded with temporarily until the returned IDisposable object is disposed, at which point the the previous Thread.CurrentThread.CurrentCulture and Thread.CurrentThread.CurrentUICulture are put back on the current thread.
        /// </summary>
        IDisposable ApplyPreviousCulture();

        /// <summary>
        /// Applies InvariantCulture to the current thread temporarily until the returned IDisposable object is disposed, at which point the the previous Thread.CurrentThread.CurrentCulture and Thread.CurrentThread.CurrentUICulture are put back on the current thread.
        /// </summary>
        IDisposable ApplyTelrarioCulture();
    }
}
