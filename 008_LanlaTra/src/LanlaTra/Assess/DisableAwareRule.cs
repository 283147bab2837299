/*
 * Exposes IsEnabled for a named rule, true unless the name is in the assess.disabled_rules string
 * array. It keeps the flag current by re-reading that setting whenever a config change lists the
 * key, and disposing detaches that handler.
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

		private bool _disposed;

		public bool IsEnabled { get; private set; }

		protected DisableAwareRule(string name, IConfiguration config)
		{
			_name = name;
			_config = config;
			// Computed before subscribing, so IsEnabled holds a value from construction on.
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
			string[] stringArrayValue = _config.GetStringArrayValue("assess.disabled_rules");
			IsEnabled = !stringArrayValue.Contains(_name);
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					_config.ConfigChanged -= ConfigChanged;
				}
				_disposed = true;
			}
		}
	}
}
