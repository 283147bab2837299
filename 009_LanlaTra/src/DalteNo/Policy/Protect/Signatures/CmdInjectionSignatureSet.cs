/*
 * Yields a single protect rule for the given Process.Start signature, keeping the ProtectRule
 * defaults: assess hook added, hook not after, no source pointer.
 */
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectRule(
                    "cmd-injection",
                    "System.Boolean System.Diagnostics.Process.Start()");
        }
    }
}
