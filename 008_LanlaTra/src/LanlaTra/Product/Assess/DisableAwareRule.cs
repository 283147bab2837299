/*
 * Base for rules that can be switched off by name through the assess.disabled_rules setting. The
 * constructor reads the setting once and subscribes to config changes, re-reading only when that
 * key is among the changed keys. Dispose unsubscribes, and a second Dispose does nothing.
 */
using DalteNo.Configurations;
using System;
using System.Linq;

namespace LanlaTra.Product.Assess
{
    public abstract class DisableAwareRule : IDisposable
    {
        private readonly string _name;
        private readonly IConfiguration _config;
        private bool _disposed;
        public bool IsEnabled { get; private set; }

        protected DisableAwareRule(string name, IConfiguration config)
        {
            _name = name;
            _config = config;
            Configure();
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
            // The name is matched exactly and case-sensitively against each list entry; a name
            // absent from the list leaves the rule enabled.
            IsEnabled = !disabledRules.Contains(_name);
        }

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
    }
}
