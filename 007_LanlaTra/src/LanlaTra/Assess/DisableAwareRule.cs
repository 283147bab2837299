/*
 * Gives each rule an IsEnabled flag that is false when its name appears in the
 * "assess.disabled_rules" configuration list, and recomputes it whenever that key changes; Dispose
 * detaches from the configuration's change event.
 */
using System;
using System.Linq;
using DalteNo.Configurations;

namespace LanlaTra.Assess
{
    public abstract class DisableAwareRule : IDisposable
    {
        private readonly string _name;
        private readonly IConfiguration _config;

        public bool IsEnabled { get; private set; }

        protected DisableAwareRule(string name, IConfiguration config)
        {
            _name = name;
            _config = config;
            Configure();
            // Subscribing after the first Configure sets the flag before any change event can
            // arrive; the subscription keeps this object reachable from the configuration until
            // Dispose.
            _config.ConfigChanged += ConfigChanged;
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.disabled_rules"))
            {
                Configure();
            }
        }

        private void Configure()
        {
            var disabledRules = _config.GetStringArrayValue("assess.disabled_rules");
            // Matches the whole name with the default string comparison, so case must agree.
            IsEnabled = !disabledRules.Contains(_name);
        }

        #region IDisposable

        private bool _disposed;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                _config.ConfigChanged -= ConfigChanged;
            }

            _disposed = true;
        }

        #endregion
    }
}
