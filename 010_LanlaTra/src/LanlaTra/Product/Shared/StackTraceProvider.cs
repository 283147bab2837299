/*
 * Supplies protect rule results with a stack trace by handing the request to the injected stack
 * trace cache, which produces the list; the provider adds no processing of its own.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Shared
{
	/// <summary>
	///		Generates a stacktrace to append to a rule result.
	/// </summary>
	public class StackTraceProvider : IStackTraceProvider
	{
		private readonly IStackTraceCache _stackTraceCache;

		public StackTraceProvider(IStackTraceCache stackTraceCache)
		{
			_stackTraceCache = stackTraceCache;
		}

		public IReadOnlyList<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
		{
			return _stackTraceCache.GetProtectStackTrace();
		}
	}
}
