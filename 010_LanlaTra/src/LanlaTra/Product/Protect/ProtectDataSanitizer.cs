/*
 * Replaces attack payloads in Protect event data with a fixed marker string, but only while the
 * data masking manager says attack vectors should be masked. SanitizeAttackVector rewrites a
 * single user-input record. SanitizeDetails picks a strategy by the runtime type of a details
 * object, and the private helpers splice the marker into queries, commands and paths, recompute
 * their index ranges and sanitize the nested input too. Each change is made with a `with`
 * expression, so a new record is returned in place of editing the one passed in. Details of any
 * type not listed are returned unchanged.
 */
using DalteNo.Utilities;
using System;
using System.Linq;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Shared.DataMasking;

namespace LanlaTra.Product.Protect
{
    public class ProtectDataSanitizer : IProtectDataSanitizer
    {
        private readonly IDataMaskingManager _dataMaskingManager;
        /// <summary>
        /// Fixed marker that replaces payloads; its Length is used to recompute end indices after
        /// splicing.
        /// </summary>
        private const string RedactedText = "telrario-redacted-vector";

        public ProtectDataSanitizer(IDataMaskingManager dataMaskingManager)
        {
            _dataMaskingManager = dataMaskingManager;
        }

        public UserInputDTM SanitizeAttackVector(UserInputDTM attackVector)
        {
            // A null vector, or masking being switched off, returns the argument as given.
            if (attackVector == null || !_dataMaskingManager.ShouldMaskAttackVector)
            {
                return attackVector; // Don't mask
            }

            // When the vector equals the Name, the payload is in the name itself, so both Name and
            // Value are replaced; otherwise only Value is.
            return attackVector.GetVector() == attackVector.Name // Add redaction
                ? attackVector with { Name = RedactedText, Value = RedactedText }
                : attackVector with { Value = RedactedText };
        }

        public object SanitizeDetails(object details)
        {
            // Masking is checked here as well as in SanitizeAttackVector, so when it is off no
            // details type is rewritten at all.
            if (!_dataMaskingManager.ShouldMaskAttackVector)
            {
                return details; // Don't mask
            }
            switch (details)
            {
                case SqlInjectionSemanticDetailsDTM sqlInjectionSemanticDetails:
                    // The whole query becomes the marker, so the range is reset to cover it: 0 to
                    // the marker length.
                    return sqlInjectionSemanticDetails with { Query = RedactedText, Start = 0, End = RedactedText.Length };
                case SqlInjectionDetailsDTM sqlInjectionDetails:
                    return ReplaceSqlDetails(sqlInjectionDetails);

                // CmdInjectionSemanticDTM is passed to a helper taking CmdInjectionDetailsDTM, so
                // it derives from it; its case must come before the base case to be reached.
                case CmdInjectionSemanticDTM cmdInjectionSemanticDetailsDTM:
                    // The helper's result is typed as the base record, so its redacted fields are
                    // copied onto a copy of the semantic record, and that copy is returned.
                    var redactedCmdInjection = ReplaceCmdInjectionDetails(cmdInjectionSemanticDetailsDTM);
                    return cmdInjectionSemanticDetailsDTM with
                    {
                        Command = redactedCmdInjection.Command,
                        Input = redactedCmdInjection.Input,
                        StartIndex = redactedCmdInjection.StartIndex,
                        EndIndex = redactedCmdInjection.EndIndex
                    };
                case CmdInjectionDetailsDTM cmdInjectionDetails:
                    return ReplaceCmdInjectionDetails(cmdInjectionDetails);
                case UntrustedDeserializationDetailsDTM untrustedDeserializationDetails:
                    // Only the nested user input is masked; other fields are left as they are.
                    return untrustedDeserializationDetails with { Input = SanitizeAttackVector(untrustedDeserializationDetails.Input) };
                case PathTraversalDetailsDTM pathTraversalDetails:
                    return ReplacePathTraversalDetails(pathTraversalDetails);
                case XSSDetailsDTM xssDetails:
                    // A null Matches list stays null; otherwise every match's Evidence becomes the
                    // marker in a new list.
                    return xssDetails with { Input = RedactedText, Matches = xssDetails.Matches?.Select(m => m with { Evidence = RedactedText }).ToList() };
                case XxeDetailsDTM xxeDetails:
                    return xxeDetails with { Xml = RedactedText };
            }

            return details; // Unknown
        }

        private object ReplacePathTraversalDetails(PathTraversalDetailsDTM pathTraversal)
        {
            var input = pathTraversal.Input;
            // Case-insensitive search. Example: Path "/data/../secret" with Input.Value
            // "../secret" becomes "/data/" plus the marker; Replace swaps every occurrence.
            if (input?.Value != null && pathTraversal.Path.IndexOf(pathTraversal.Input.Value, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // if path contains the user-supplied value, just replace it in the path
                return pathTraversal with
                {
                    Path = pathTraversal.Path.Replace(pathTraversal.Input.Value, RedactedText, StringComparison.OrdinalIgnoreCase),
                    Input = SanitizeAttackVector(pathTraversal.Input)
                };
            }
            else
            {
                // otherwise, just replace the entire path
                return pathTraversal with { Path = RedactedText, Input = SanitizeAttackVector(pathTraversal.Input) };
            }
        }

        private CmdInjectionDetailsDTM ReplaceCmdInjectionDetails(CmdInjectionDetailsDTM cmdInjection)
        {
            var result = cmdInjection.Command;
            int start = cmdInjection.StartIndex, end = cmdInjection.EndIndex;
            // A non-empty range is spliced. Example: Command "ls a;rm b" (9 chars), start 4, end 9
            // gives "ls a" plus the marker, and EndIndex = 4 + marker length while StartIndex
            // stays 4.
            if (end > start)
            {
                // replace the range of the command that is malicious with the redacted vector
                result = cmdInjection.Command.Substring(0, cmdInjection.StartIndex) + RedactedText +
                         cmdInjection.Command.Substring(cmdInjection.EndIndex);
                return cmdInjection with
                {
                    Command = result,
                    EndIndex = cmdInjection.StartIndex + RedactedText.Length,
                    Input = SanitizeAttackVector(cmdInjection.Input)
                };
            }

            // An empty or inverted range can't locate the payload, so the whole command is
            // replaced and the range covers the marker alone.
            return cmdInjection with { Command = RedactedText, StartIndex = 0, EndIndex = RedactedText.Length, Input = SanitizeAttackVector(cmdInjection.Input) };
        }

        private SqlInjectionDetailsDTM ReplaceSqlDetails(SqlInjectionDetailsDTM tracingSql)
        {
            string sql = tracingSql.Query;

            // Start and End must lie within Query with Start <= End, or Substring throws. Example:
            // "id=1 OR 1=1", Start 5, End 11 gives "id=1 " plus the marker, and End becomes 5 +
            // marker length.
            var result = sql.Substring(0, tracingSql.Start) + RedactedText + sql.Substring(tracingSql.End);
            
            return tracingSql with { Input = SanitizeAttackVector(tracingSql.Input), Query = result, End = tracingSql.Start + RedactedText.Length };
        }
    }
}
