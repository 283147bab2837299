/*
 * Base for rules that can be switched off by name through the assess.disabled_rules configuration
 * list. The constructor reads the list once and then subscribes to configuration changes,
 * re-reading the list only when that key is among the changed ones. Dispose unsubscribes, and does
 * so only once.
 */
namespace LanlaTra.Product.Assess
{
    using System;
    using System.Linq;

    using DalteNo.Configurations;

    public abstract class DisableAwareRule : IDisposable
    {
        private readonly string _name;
        private readonly IConfiguration _config;
        private bool _disposed;
        public bool IsEnabled { get; private set; }

        protected DisableAwareRule(string name, IConfiguration config)
        {
            this._name = name;
            this._config = config;
            this.Configure();
            _config.ConfigChanged += ConfigChanged;
        }

        private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            const string disabledKey = "assess.disabled_rules";
            if (e.ChangedValueKeys.Contains(disabledKey))
            {
                Configure();
            }
        }

        private void Configure()
        {
            var disabledPropagators = _config.GetStringArrayValue("assess.disabled_rules");
            // The rule's name must be an element of the list; for example, a list of rule-a and
            // rule-b disables only rules named exactly one of those.
            IsEnabled = !disabledPropagators.Contains(this._name);
        }

        public void Dispose()
        {
            this.Dispose(true);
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
