using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// A structure that holds the result of the analysis
    /// </summary>
    public record SemanticSqlAnalysisOutcome(
        SemanticSqlAnalysisStatus Status,
        ICollection<SemanticSqlFinding> Findings)
    {
        /// <summary>
        /// Factory method for a succesful analysis
        /// </summary>
        /// <param name="findings">An IEnumerable with 0 or more entries</param>
        public static SemanticSqlAnalysisOutcome Success(IEnumerable<SemanticSqlFinding> findings) => new(SemanticSqlAnalysisStatus.Success, findings.ToList());
        /// <summary>
        /// Every non-success outcome carries a fresh empty list, so callers can read Findings
        /// without a null check.
        /// </summary>
        public static SemanticSqlAnalysisOutcome DialectUnknown() => new(SemanticSqlAnalysisStatus.DialectUnknown, new List<SemanticSqlFinding>());
        public static SemanticSqlAnalysisOutcome ParsingError() => new(SemanticSqlAnalysisStatus.ParsingError, new List<SemanticSqlFinding>());
        /// <summary>
        /// Success copies the enumerable with ToList, so later changes to the source sequence do
        /// not alter the outcome.
        /// </summary>
        public static SemanticSqlAnalysisOutcome ErrorWhileWalking() => new(SemanticSqlAnalysisStatus.ErrorWhileWalking, new List<SemanticSqlFinding>());
    }
}
