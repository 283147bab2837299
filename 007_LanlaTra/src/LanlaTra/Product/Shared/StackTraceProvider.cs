/*
 * Hands out protect-rule sample stack traces by delegating to the injected stack trace cache,
 * keeping no state of its own.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.Product.Shared
{
    public class StackTraceProvider : IStackTraceProvider
    {
        private readonly IStackTraceCache _stackTraceCache;

        public StackTraceProvider(IStackTraceCache stackTraceCache)
        {
            _stackTraceCache = stackTraceCache;
        }

        /// <summary>
        /// Returns exactly what the cache yields, with no filtering.
        /// </summary>
        public IReadOnlyList<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
        {
            return _stackTraceCache.GetProtectStackTrace();
        }
    }
}
