/*
 * Exposes the static StackTraceHelper's protect stack trace through IStackTraceProvider, so it can
 * be injected.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using LanlaTra.Protect.Rules;
using LanlaTra.Sensors;

namespace LanlaTra
{
    public class StackTraceProvider : IStackTraceProvider
    {
        public List<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
            => StackTraceHelper.GenerateProtectStackTrace();
    }
}
