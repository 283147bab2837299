/*
 * Carries the result of a semantic SQL analysis: a status plus findings, built through one static
 * factory per status.
 */
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    public class SemanticSqlAnalysisOutcome
    {
        public SemanticSqlAnalysisStatus Status { get; set; }
        public ICollection<SemanticSqlFinding> Findings { get; set; } = new List<SemanticSqlFinding>();

        /// <summary>
        /// ToList enumerates the findings once at this point, so lazy tagger sequences run here and
        /// later reads see a fixed list.
        /// </summary>
        public static SemanticSqlAnalysisOutcome Success(IEnumerable<SemanticSqlFinding> findings)
        {
            return new SemanticSqlAnalysisOutcome
            {
                Status = SemanticSqlAnalysisStatus.Success,
                Findings = findings.ToList()
            };
        }

        /// <summary>
        /// Non-success outcomes keep the empty list from the property initializer rather than null.
        /// </summary>
        public static SemanticSqlAnalysisOutcome DialectUnknown()
        {
            return new SemanticSqlAnalysisOutcome
            {
                Status = SemanticSqlAnalysisStatus.DialectUnknown
            };
        }

        public static SemanticSqlAnalysisOutcome ParsingError()
        {
            return new SemanticSqlAnalysisOutcome
            {
                Status = SemanticSqlAnalysisStatus.ParsingError
            };
        }

        public static SemanticSqlAnalysisOutcome ErrorWhileWalking()
        {
            return new SemanticSqlAnalysisOutcome
            {
                Status = SemanticSqlAnalysisStatus.ErrorWhileWalking
            };
        }
    }
}
