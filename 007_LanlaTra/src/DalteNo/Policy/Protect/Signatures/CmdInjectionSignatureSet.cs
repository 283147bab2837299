/*
 * Supplies the command-injection protect signatures: it yields a single ProtectRule for the
 * four-argument Process.Start overload, with a protect hook under assess and no after-hook.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectRule("Process.Start",
                "System.Diagnostics.Process.Start(System.String,System.String,System.Security.SecureString,System.String)",
                true,
                false
            );
        }
    }
}
