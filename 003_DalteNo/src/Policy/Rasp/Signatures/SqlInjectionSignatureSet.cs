namespace DalteNo.Policy.Rasp.Signatures
{
    using System.Collections.Generic;
    using DalteNo.Policy;
    using DalteNo.Policy.Rasp;

    /// <summary>
    /// A set of signatures related to RASP SQL Injection sensor.
    /// </summary>
    public class SqlInjectionSignatureSet : IRaspSignatureSet
    {
        /// <summary>
        /// It returns all the signatures of this instance of the Signatures Set.
        /// </summary>
        /// <returns>The collection of signatures.</returns>
        public IEnumerable<RaspRule> GetSignatures()
        {
            // Hooking the CommandText setter on DbCommand covers every ADO.NET provider that
            // derives from it. The SQL string is the only argument. This rule and the ASMX body
            // rule are the only ones in these sets marked native.
            yield return new RaspRule(
                ruleId: "sql-injection",
                signature: "void System.Data.Common.DbCommand.set_CommandText(System.String)",
                hasAnySlot:true,
                hasPreFilter: false,
                source:null,
                isNative:true);
        }
    }
}
