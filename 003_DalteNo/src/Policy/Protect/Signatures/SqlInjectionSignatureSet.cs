/*
 * Supplies one protect rule for setting DbCommand.CommandText, passing inherit as true to the Rule
 * base.
 */
using System.Collections.Generic;

namespace DalteNo.Policy.Protect.Signatures
{
    public class SqlInjectionSignatureSet : IProtectSignatureSet
    {
        public IEnumerable<ProtectRule> GetSignatures()
        {
            yield return new ProtectRule("sql-injection", "void System.Data.Common.DbCommand.set_CommandText(System.String)", inherit: true);
        }
    }
}
