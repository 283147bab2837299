/*
 * Holds the result of a semantic SQL analysis as a result code plus a list of findings. Instances
 * can only be built through the three static factories, because the constructor is private. Only
 * Success sets Findings, so DialectUnknown and ErrorWhileWalking leave it null.
 */
using System.Collections.Generic;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    public class SemanticSqlAnalysisOutcome
    {
        private SemanticSqlAnalysisOutcome()
        {
        }

        public SemanticSqlAnalysisResult Result { get; private set; }
        public IList<SemanticSqlFinding> Findings { get; private set; }

        /// <summary>
        /// Creates an instance with result <see cref="SemanticSqlAnalysisResult.DialectUnknown" />.
        /// </summary>
        public static SemanticSqlAnalysisOutcome DialectUnknown()
        {
            return new SemanticSqlAnalysisOutcome { Result = SemanticSqlAnalysisResult.DialectUnknown };
        }

        /// <summary>
        /// The List copy enumerates the sequence right away, so a lazily produced sequence runs in
        /// full here, and a null argument throws ArgumentNullException.
        /// </summary>
        public static SemanticSqlAnalysisOutcome Success(IEnumerable<SemanticSqlFinding> findings)
        {
            return new SemanticSqlAnalysisOutcome
            {
                Result = SemanticSqlAnalysisResult.Success,
                Findings = new List<SemanticSqlFinding>(findings)
            };
        }

        public static SemanticSqlAnalysisOutcome ErrorWhileWalking()
        {
            return new SemanticSqlAnalysisOutcome { Result = SemanticSqlAnalysisResult.ErrorWhileWalking };
        }
    }
}
