using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// <para>
    /// The SQL analysis outcome object provides the structured results of a successful SQL analysis and, in the event
    /// of an analysis failure, the reason for the failure.
    /// </para>
    /// <para>
    /// The object is the result of SQL analysis and consists of a status, <see cref="SemanticSqlAnalysisStatus"/>,
    /// and when status reports a successful analysis, semantic SQL findings.
    /// </para>
    /// </summary>
    public class SemanticSqlAnalysisOutcome
    {
        /// <summary>
        /// Defaults to the enum's zero value until a factory method or caller sets it.
        /// </summary>
        private SemanticSqlAnalysisStatus m_status;
        /// <summary>
        /// Starts as an empty list so the failure factories return an outcome whose Findings is
        /// empty rather than null; the setter can still replace it with null.
        /// </summary>
        private ICollection<SemanticSqlFinding> m_findings = new List<SemanticSqlFinding>();

        public SemanticSqlAnalysisStatus Status
        {
            get
            {
                return m_status;
            }
            set
            {
                m_status = value;
            }
        }

        public ICollection<SemanticSqlFinding> Findings
        {
            get
            {
                return m_findings;
            }
            set
            {
                m_findings = value;
            }
        }
        
        /// <summary>
        /// Materialises the findings immediately, so lazily yielded tagger results run once here
        /// and later reads do not run the taggers again.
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
        /// Failure outcomes carry only a status and keep the empty default findings.
        /// </summary>
        public static SemanticSqlAnalysisOutcome DialectUnknown()
        {
            return new SemanticSqlAnalysisOutcome {Status = SemanticSqlAnalysisStatus.DialectUnknown};
        }

        public static SemanticSqlAnalysisOutcome ParsingError()
        {
            return new SemanticSqlAnalysisOutcome {Status = SemanticSqlAnalysisStatus.ParsingError};
        }

        public static SemanticSqlAnalysisOutcome ErrorWhileWalking()
        {
            return new SemanticSqlAnalysisOutcome {Status = SemanticSqlAnalysisStatus.ErrorWhileWalking};
        }
    }
}
