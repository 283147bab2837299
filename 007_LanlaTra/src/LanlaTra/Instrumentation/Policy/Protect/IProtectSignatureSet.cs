/*
 * Declares a source that yields ProtectRule signatures as an enumerable.
 */
namespace LanlaTra.Instrumentation.Policy.Protect
{
    using System.Collections.Generic;

    public interface IProtectSignatureSet
    {
        IEnumerable<ProtectRule> GetSignatures();
    }
}
