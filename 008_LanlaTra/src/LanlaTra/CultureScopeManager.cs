/*
 * Switches CultureInfo.CurrentCulture in disposable scopes. Each applied culture is wrapped in a
 * private subclass that remembers the culture it replaced, and disposing the returned handle reads
 * the current culture and puts back the one it remembers. Scopes nest as a stack, so they must be
 * disposed in reverse order of creation, on the same thread or flow that opened them, because
 * CurrentCulture is thread-bound. FeatureFlagCultureScopeManager sits in front of another manager
 * and passes calls through only when a configuration flag is on.
 */
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using System;
using System.Globalization;

namespace LanlaTra
{
    public class CultureScopeManager : ICultureScopeManager
    {
        public static readonly CultureInfo TelrarioCulture = CultureInfo.InvariantCulture;

        private static readonly ILogger Logger = NLogManager.CreateLogger("CultureScopeManager");

        public IDisposable ApplyCulture(CultureInfo desiredCulture)
        {
            // The replacement is rebuilt from the desired culture's name and UseUserOverride
            // setting only, and it records the culture that is current right now as the one to
            // restore.
            var newCulture = new TelrarioCultureInfo(desiredCulture, CultureInfo.CurrentCulture);

            Logger.Trace(() => $"Applying culture '{newCulture.PreviousCulture.DisplayName}' -> '{newCulture.DisplayName}'.");

            CultureInfo.CurrentCulture = newCulture;

            // The handle does not keep the culture it set. On dispose it restores from whatever
            // culture is current at that moment, so disposing scopes out of order restores the
            // wrong culture.
            return new RestoreCultureAction(RestorePreviousCulture);
        }

        public IDisposable ApplyTelrarioCulture()
        {
            return ApplyCulture(TelrarioCulture);
        }

        /// <summary>
        /// Example: with fr-FR current, ApplyTelrarioCulture makes the invariant culture current.
        /// This method then makes fr-FR current again, with the invariant wrapper as its previous
        /// culture, so disposing this handle returns to invariant.
        /// </summary>
        public IDisposable ApplyPreviousCulture()
        {
            var newCulture = CultureInfo.CurrentCulture as TelrarioCultureInfo;

            if (newCulture != null)
            {
                return ApplyCulture(newCulture.PreviousCulture);
            }

            Logger.Trace(() => $"Attempted to apply previous culture of a non-owned culture, this shouldn't be possible.");

            // A culture not created here has no recorded predecessor, so the handle does nothing
            // when disposed.
            return new RestoreCultureAction(() => { });
        }

        private static void RestorePreviousCulture()
        {
            var oldCulture = CultureInfo.CurrentCulture;
            var currentCulture = oldCulture as TelrarioCultureInfo;

            if (currentCulture != null)
            {
                Logger.Trace(() => $"Restoring culture '{currentCulture.DisplayName}' -> '{currentCulture.PreviousCulture.DisplayName}'.");
                CultureInfo.CurrentCulture = currentCulture.PreviousCulture;
            }
            else
            {
                // When the current culture is not one of ours, nothing is changed and the attempt
                // is only traced.
                Logger.Trace(() => $"Attempted to restore culture of a non-owned culture, this shouldn't be possible.");
            }
        }

        private class TelrarioCultureInfo : CultureInfo
        {
            public CultureInfo PreviousCulture { get; }

            /// <summary>
            /// The suffix marks owned cultures in trace output, for example "Invariant Language
            /// (Invariant Country) (Telrario)".
            /// </summary>
            public override string DisplayName => $"{base.DisplayName} (Telrario)";

            public TelrarioCultureInfo(string name, bool useUserOverride, CultureInfo previousCulture)
                : base(name, useUserOverride)
            {
                PreviousCulture = previousCulture;
            }

            public TelrarioCultureInfo(CultureInfo cultureInfo, CultureInfo previousCulture)
                : this(cultureInfo.Name, cultureInfo.UseUserOverride, previousCulture)
            {
            }
        }

        private class RestoreCultureAction : IDisposable
        {
            private readonly Action _action;

            public RestoreCultureAction(Action action)
            {
                _action = action;
            }

            /// <summary>
            /// Each call runs the action again, so disposing twice runs the restore twice and can
            /// step back an extra level.
            /// </summary>
            public void Dispose()
            {
                _action();
            }
        }
    }

    /// <summary>
    /// A feature flag guarded implementation of an ICultureScopeManager that no-ops on all calls
    /// if the feature is disabled.
    /// </summary>
    public class FeatureFlagCultureScopeManager : ICultureScopeManager
    {
        private readonly ICultureScopeManager _manager;
        private readonly bool _enabled;

        public FeatureFlagCultureScopeManager(ICultureScopeManager manager, IConfiguration configuration)
        {
            _manager = manager;

            // The flag is read once here, so later configuration changes do not affect an existing
            // instance.
            _enabled = configuration.GetValue<bool>("agent.dotnet.feature_flags.enable_culture_scoping");
        }

        public IDisposable ApplyCulture(CultureInfo desiredCulture)
        {
            if (!_enabled)
            {
                // When disabled, calls leave the culture untouched and return a shared handle
                // whose Dispose does nothing.
                return NoOpDisposable.Default;
            }

            return _manager.ApplyCulture(desiredCulture);
        }

        public IDisposable ApplyPreviousCulture()
        {
            if (!_enabled)
            {
                return NoOpDisposable.Default;
            }

            return _manager.ApplyPreviousCulture();
        }

        public IDisposable ApplyTelrarioCulture()
        {
            if (!_enabled)
            {
                return NoOpDisposable.Default;
            }

            return _manager.ApplyTelrarioCulture();
        }

        private class NoOpDisposable : IDisposable
        {
            public static NoOpDisposable Default { get; } = new NoOpDisposable();

            public void Dispose()
            {
            }
        }
    }
}
