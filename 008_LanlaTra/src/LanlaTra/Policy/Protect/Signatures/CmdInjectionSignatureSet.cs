/*
 * Yields the command-injection protect signatures: one hook rule on the parameterless
 * Process.Start, using the default before-call transform and inheritance.
 */
using System.Collections.Generic;
using LanlaTra.Policy.Protect;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule(
                "cmd-injection",
                "System.Boolean System.Diagnostics.Process.Start()"
            );
        }
    }
}
