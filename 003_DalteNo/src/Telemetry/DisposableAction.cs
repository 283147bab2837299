/*
 * Wraps a callback so that a using block runs it on Dispose; every Dispose call invokes it again.
 */
using System;

namespace DalteNo.Telemetry
{
	public class DisposableAction : IDisposable
	{
		private readonly Action _action;

		public DisposableAction(Action action)
		{
			_action = action;
		}

		#region Implementation of IDisposable

		public void Dispose()
		{
			_action.Invoke();
		}

		#endregion Implementation of IDisposable
	}
}
