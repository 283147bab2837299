/*
 * Runs the wrapped action whenever Dispose is called, so a using block can trigger it.
 */
using System;

namespace DalteNo.Telemetry
{
	public class DisposableAction : IDisposable
	{
		readonly Action _action;

		public DisposableAction(Action action)
		{
			_action = action;
		}

		public void Dispose() => _action();
	}
}
