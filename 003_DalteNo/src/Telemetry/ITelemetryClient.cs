/*
 * Contract for emitting telemetry events and messages built by a delegate; the compiler fills in
 * the caller's member name and line, and the given placeholders apply only when no value is
 * supplied.
 */
using System;
using System.Runtime.CompilerServices;
using DalteNo.Telemetry.Models;

namespace DalteNo.Telemetry
{
	public interface ITelemetryClient
	{
		void EmitEvent(TelemetryEvent telemetryEvent);

		void EmitTelemetryMessage(Func<string> message,
			[CallerMemberName] string callerMemberName = "UNKNOWN_CALLER",
			[CallerLineNumber] int callerLine = -1);

		IDisposable CreateDeadline(int deadlineMs, Func<long, string> message,
			[CallerMemberName] string callerMemberName = "UNKNOWN_CALLER",
			[CallerLineNumber] int callerLine = -1);
	}
}
