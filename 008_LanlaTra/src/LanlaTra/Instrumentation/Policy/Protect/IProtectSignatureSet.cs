/*
 * Contract exposing a sequence of protect rules as signatures.
 */
using System.Collections.Generic;


namespace LanlaTra.Instrumentation.Policy.Protect
{
    public interface IProtectSignatureSet
    {
        IEnumerable<ProtectRule> GetSignatures();
    }
}
