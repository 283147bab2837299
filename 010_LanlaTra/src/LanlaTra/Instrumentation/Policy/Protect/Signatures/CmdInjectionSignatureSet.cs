/*
 * Yields one protect rule, which hooks the parameterless Process.Start. It uses the default
 * transform, so the rule has no data pointer and HookAfter stays false.
 */
using System;
using System.Collections.Generic;

namespace LanlaTra.Instrumentation.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // Command execution
            yield return new ProtectHookMethodRule(
                name: "cmd-injection",
                sig: "System.Boolean System.Diagnostics.Process.Start()");
        }
    }
}
