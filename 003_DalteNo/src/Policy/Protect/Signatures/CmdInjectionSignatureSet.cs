using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class CmdInjectionSignatureSet : IProtectSignatureSet
    {

        public IEnumerable<ProtectFenveNo> GetSignatures()
        {
            // Hooks only the parameterless instance Start overload.
            yield return new ProtectFenveNo("cmd-injection", "System.Boolean System.Diagnostics.Process.Start()");
        }

    }
}
