/*
 * Redacts attack data in Protect details, but only when the data-masking manager's
 * ShouldMaskAttackVector flag is set; otherwise every input is returned unchanged. SanitizeDetails
 * picks a rule by the details' runtime type and returns a copy made with record `with`
 * expressions, so the caller's object is left as it was. The private Replace helpers overwrite the
 * attacked span with the shared marker text and recompute the end offsets. Each helper also passes
 * the embedded user input through SanitizeAttackVector.
 */
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Sensors.Loggers;
using System;
using System.Linq;

namespace LanlaTra.Protect
{
    /// <summary>
    /// sanitizes protect data from team server for data masking
    /// </summary>
    public class ProtectDataSanitizer : IProtectDataSanitizer
    {
        readonly IDataMaskingManager _dataMaskingManager;
        /// <summary>
        /// Marker written over sensitive text; its length sets the recomputed end offsets that mark
        /// the redacted span.
        /// </summary>
        private const string RedactedText = "telrario-redacted-vector";

        public ProtectDataSanitizer(IDataMaskingManager dataMaskingManager)
        {
            _dataMaskingManager = dataMaskingManager;
        }

        public UserInputDTM SanitizeAttackVector(UserInputDTM attackVector)
        {
            // Null input or masking turned off returns the same instance, with no copy made.
            if (attackVector == null || !_dataMaskingManager.ShouldMaskAttackVector)
            {
                return attackVector;
            }

            // When Name equals what GetVector returns, the name is itself the attack data, so both
            // Name and Value are redacted; otherwise only Value is.
            var newVector = attackVector.Name == attackVector.GetVector()
                ? attackVector with
                {
                    Name = RedactedText,
                    Value = RedactedText
                }
                : attackVector with
                {
                    Value = RedactedText
                };

            return newVector;
        }

        public object SanitizeDetails(object details)
        {
            if (_dataMaskingManager.ShouldMaskAttackVector)
            {
                switch (details)
                {
                    case SqlInjectionSemanticDetailsDTM sqlSemantic:
                        // The whole query becomes the marker, so the span becomes 0 to the
                        // marker's length, which is 24.
                        return sqlSemantic with
                        {
                            Query = RedactedText,
                            Start = 0,
                            End = RedactedText.Length
                        };
                    case SqlInjectionDetailsDTM sql:
                        return ReplaceSqlDetails(sql);
                    // This case must come before the CmdInjectionDetailsDTM case, because the
                    // semantic type is passed where that type is expected and would otherwise
                    // match the base case.
                    case CmdInjectionSemanticDTM cmdInjectionSemantic:
                        // The semantic record is copied first so that its own members are kept;
                        // only the redacted command fields and the sanitized input from the
                        // base-type helper are copied onto it.
                        var cmdInjectionSemanticCopy = cmdInjectionSemantic with { };
                        var cmdInjectionCopy = ReplaceCmdInjectionDetails(cmdInjectionSemantic);
                        cmdInjectionSemanticCopy.Command = cmdInjectionCopy.Command;
                        cmdInjectionSemanticCopy.Input = cmdInjectionCopy.Input;
                        cmdInjectionSemanticCopy.StartIndex = cmdInjectionCopy.StartIndex;
                        cmdInjectionSemanticCopy.EndIndex = cmdInjectionCopy.EndIndex;
                        return cmdInjectionSemanticCopy;
                    case CmdInjectionDetailsDTM cmd:
                        return ReplaceCmdInjectionDetails(cmd);
                    case UntrustedDeserializationDetailsDTM deser:
                        return deser with
                        {
                            Input = SanitizeAttackVector(deser.Input)
                        };
                    case PathTraversalDetailsDTM pathTraversal:
                        return ReplacePathTraversalDetails(pathTraversal);
                    case XSSDetailsDTM xss:
                        var result = xss with
                        {
                            Input = RedactedText,
                            Matches = xss.Matches?.Select(m => m with
                            {
                                Evidence = RedactedText
                            }).ToList()
                        };
                        return result;
                    case XxeDetailsDTM xxe:
                        return xxe with
                        {
                            Xml = RedactedText
                        };
                }
            }

            // Types not listed above, and every type when masking is off, pass through untouched.
            return details;
        }

        private object ReplacePathTraversalDetails(PathTraversalDetailsDTM pathTraversal)
        {
            // If the input value appears in the path (ignoring case), only those occurrences are
            // replaced, so "/a/../etc" with input "../etc" becomes "/a/" plus the marker;
            // otherwise the whole path is replaced.
            if (pathTraversal.Input?.Value != null && pathTraversal.Path.IndexOf(pathTraversal.Input.Value, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var pathTraversaldetails = pathTraversal with
                {
                    Path = StringUtil.Replace(pathTraversal.Path, pathTraversal.Input.Value, RedactedText, StringComparison.OrdinalIgnoreCase),
                    Input = SanitizeAttackVector(pathTraversal.Input)
                };
                return pathTraversaldetails;
            }

            var t = pathTraversal with
            {
                Path = RedactedText,
                Input = SanitizeAttackVector(pathTraversal.Input)
            };

            return t;
        }


        private CmdInjectionDetailsDTM ReplaceCmdInjectionDetails(CmdInjectionDetailsDTM cmdInjection)
        {
            // A non-empty span is spliced out, so "ls; rm x" with StartIndex 2 and EndIndex 8
            // becomes "ls" plus the marker, and EndIndex becomes 2 + 24 = 26; otherwise the whole
            // command is replaced.
            if (cmdInjection.EndIndex > cmdInjection.StartIndex)
            {
                var command = cmdInjection.Command.Substring(0, cmdInjection.StartIndex) + RedactedText + cmdInjection.Command.Substring(cmdInjection.EndIndex);
                var cimCopy = cmdInjection with
                {
                    Command = command,
                    EndIndex = cmdInjection.StartIndex + RedactedText.Length,
                    Input = SanitizeAttackVector(cmdInjection.Input)
                };
                return cimCopy;
            }

            var t = cmdInjection with
            {
                Command = RedactedText,
                StartIndex = 0,
                EndIndex = RedactedText.Length,
                Input = SanitizeAttackVector(cmdInjection.Input)
            };

            return t;
        }

        private SqlInjectionDetailsDTM ReplaceSqlDetails(SqlInjectionDetailsDTM tracingSql)
        {
            var originalQuery = tracingSql.Query;
            // The Start..End span is replaced and Start is kept, so "SELECT 1 OR 1=1" with Start 9
            // and End 15 becomes "SELECT 1 " plus the marker, and End becomes 9 + 24 = 33.
            var query = originalQuery.Substring(0, tracingSql.Start) + RedactedText + originalQuery.Substring(tracingSql.End);

            return tracingSql with
            {
                Input = SanitizeAttackVector(tracingSql.Input),
                Query = query,
                End = tracingSql.Start + RedactedText.Length
            };
        }
    }
}
