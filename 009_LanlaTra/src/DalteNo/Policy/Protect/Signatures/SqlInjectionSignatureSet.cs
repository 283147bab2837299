using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using DalteNo.Policy.Dataflow;

namespace DalteNo.Policy.Protect.Signatures
{
    /// <summary>
    /// A single sink rule that places a check where command text is assigned to any ADO.NET
    /// command.
    /// </summary>
    public class SqlInjectionSignatureSet : IProtectSignatureSet
    {
        /// <summary>
        /// The data pointer type for a parameter is given a numeric index. Index 1 in the
        /// body-parsing rules above refers to the second argument of SetValue and
        /// DeserializeRequest, not the first.
        /// </summary>
        public IEnumerable<ProtectRule> GetSignatures()
        {
            // The rule targets the setter on the DbCommand base class, not SqlCommand, so one rule
            // is inherited to cover every provider's override, as the abstract setter has no body. It carries no source location and
            // does not require a source, because the command text is the value being inspected and
            // is not a request input.
            yield return new ProtectRule(
                "sql-injection",
                target_method: "void System.Data.Common.DbCommand.set_CommandText(System.String)",
                source_is_policy_tag: true,
                source_required: false,
                source_location: null,
                is_api_newline_boundary: true,
                inherit: true);
        }


    }
}
