/*
 * Yields one protect hook rule, on the parameterless Process.Start, with default timing, no Source
 * and no inheritance.
 */
using System.Collections.Generic;

namespace LanlaTra.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectHookMethodRule(
                name: "cmd-injection",
                sig: "System.Boolean System.Diagnostics.Process.Start()");
        }
    }
}
