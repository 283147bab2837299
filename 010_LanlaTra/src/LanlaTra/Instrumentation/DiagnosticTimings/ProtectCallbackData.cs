namespace LanlaTra.Instrumentation.DiagnosticTimings
{
	using System;

	/// <summary>
	/// Contains RuleId and type of MethodEnter/AfterEvent for key in dictionary of callback timing data
	/// <see cref="TelrarioMiniProfiler"/> - ProtectCallbackInfo field and used to track per request sensor callback timings
	/// </summary>
	public readonly struct ProtectCallbackData
	{
		public ProtectCallbackData(string ruleId, Type handlerType)
		{
			RuleId = ruleId;
			HandlerType = handlerType;
		}

		public string RuleId { get; }

		public Type HandlerType { get; }

		public override int GetHashCode()
		{
			// The tuple hash accepts a null RuleId.
			return (RuleId, HandlerType).GetHashCode();
		}
	}
}
