/*
 * Supplies one protect rule, named cmd-injection, for the parameterless Process.Start overload
 * that returns a Boolean.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {

        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectRule("cmd-injection", "System.Boolean System.Diagnostics.Process.Start()");
        }

    }
}
