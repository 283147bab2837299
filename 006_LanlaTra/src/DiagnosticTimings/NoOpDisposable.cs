/*
 * Supplies an IDisposable whose Dispose does nothing, for untimed steps.
 */
using System;

namespace LanlaTra.DiagnosticTimings
{
	public class NoOpDisposable : IDisposable
	{
		public void Dispose() { }
	}
}
