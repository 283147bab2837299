namespace DalteNo.Policy.Rasp.Signatures
{
    using System;
    using System.Collections.Generic;
    using DalteNo.Policy;
    using DalteNo.Policy.Rasp;

    /// <summary>
    /// A set of signatures related to RASP Command Injection sensor.
    /// </summary>
    public class CmdInjectionSignatureSet : IRaspSignatureSet
    {
        /// <summary>
        /// It returns all the signatures of this instance of the Signatures Set.
        /// </summary>
        /// <returns>The collection of signatures.</returns>
        public IEnumerable<RaspRule> GetSignatures()
        {
            // Only the parameterless instance overload of Process.Start is listed, so the static
            // overloads taking a file name or ProcessStartInfo are not matched by this rule. No
            // source pointer is given, and any argument slot may carry the tainted value.
            yield return new RaspRule(
                ruleId: "cmd-injection",
                signature: "System.Boolean System.Diagnostics.Process.Start()",
                hasAnySlot: true,
                hasPreFilter: false,
                source: null,
                isNative: false);
        }
    }
}
