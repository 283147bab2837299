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

		/// <summary>
		/// Configure runs before subscribing so IsEnabled is valid before any change event arrives.
		/// </summary>
		protected DisableAwareRule(string name, IConfiguration config)
		{
			_name = name;
			_config = config;
			Configure();
			_config.ConfigChanged += ConfigChanged;
		}

		private void ConfigChanged(object sender, ConfigValuesChangedEventArgs e)
		{
			// We don't check the value, since we just want to reconfigure and if the value is still the same no harm done
			if (e.ChangedValueKeys.Contains("assess.disabled_rules"))
			{
				Configure();
			}
		}

		private void Configure()
		{
			var disabled = _config.GetStringArrayValue("assess.disabled_rules");
			IsEnabled = !disabled.Contains(_name);
		}

		public void Dispose()
		{
			Dispose(true);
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
