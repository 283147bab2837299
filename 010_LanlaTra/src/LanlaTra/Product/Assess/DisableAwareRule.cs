/*
 * Base for rules that can be switched off through the "assess.disabled_rules" configuration array.
 * IsEnabled is computed at construction and recomputed whenever a config change reports that key.
 * Dispose unsubscribes from the change event.
 */
using System;
using System.Linq;
using DalteNo.Configurations;

namespace LanlaTra.Product.Assess
{
    public abstract class DisableAwareRule : IDisposable
    {
        private readonly string _name;
        private readonly IConfiguration _config;

        public bool IsEnabled { get; private set; }

        private bool _disposed;

        protected DisableAwareRule(string name, IConfiguration config)
        {
            _name = name;
            _config = config;
            Configure();
            _config.ConfigChanged += ConfigChanged;
        }

        /// <summary>
        /// Changes to any other keys are ignored, so IsEnabled is refreshed only when the
        /// disabled-rules key itself changed.
        /// </summary>
        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedValueKeys.Contains("assess.disabled_rules"))
            {
                Configure();
            }
        }

        private void Configure()
        {
            var value = _config.GetStringArrayValue("assess.disabled_rules");
            // The match is exact element equality: a rule named "x" is disabled only if "x"
            // appears as a whole element of the array.
            IsEnabled = !value.Contains(_name);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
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
