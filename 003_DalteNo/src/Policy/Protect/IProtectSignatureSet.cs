/*
 * Yields this set's protect rules as an enumerable of ProtectRule.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Protect
{
    public interface IProtectSignatureSet
    {
        IEnumerable<ProtectRule> GetSignatures();
    }
}
