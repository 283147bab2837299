/*
 * Supplies a Dispose that does nothing, returned wherever timing is switched off.
 */
namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using System;

	public class NoOpDisposable : IDisposable
	{
		/// <inheritdoc />
		public void Dispose()
		{
		}
	}
}
