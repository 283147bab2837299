/*
 * Exposes StackTraceHelper's protect-rule stack trace generation through IStackTraceProvider,
 * returning the helper's list as it is.
 */
using DalteNo.Exploits.Interfaces.Protect.Core;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors;
using System.Collections.Generic;

namespace LanlaTra
{
    public class StackTraceProvider : IStackTraceProvider
    {
        public List<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
        {
            return StackTraceHelper.GenerateProtectStackTrace();
        }
    }
}
