/*
 * Supplies Protect stack traces by returning the list held by the injected cache unchanged. The
 * provider builds nothing itself, so the contents and freshness of the list depend entirely on the
 * cache.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra
{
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
