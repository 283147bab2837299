using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

/// <param name="Status">
/// The <see cref="SemanticSqlAnalysisStatus" />.
/// </param>
/// <param name="Findings">
/// The list of findings, if <see cref="Status" /> is <see cref="SemanticSqlAnalysisStatus.Success" />, otherwise an empty list.
/// </param>
public record SemanticSqlAnalysisOutcome(SemanticSqlAnalysisStatus Status, ICollection<SemanticSqlFinding> Findings)
{
    public static SemanticSqlAnalysisOutcome Success(IEnumerable<SemanticSqlFinding> findings) =>
        new(SemanticSqlAnalysisStatus.Success, findings.ToList());

    /// <summary>
    /// Failure outcomes always carry a new empty list rather than null, so callers can iterate
    /// Findings without checking Status first.
    /// </summary>
    public static SemanticSqlAnalysisOutcome DialectUnknown() => new(SemanticSqlAnalysisStatus.DialectUnknown, new List<SemanticSqlFinding>());

    public static SemanticSqlAnalysisOutcome ParsingError() => new(SemanticSqlAnalysisStatus.ParsingError, new List<SemanticSqlFinding>());

    public static SemanticSqlAnalysisOutcome ErrorWhileWalking() => new(SemanticSqlAnalysisStatus.ErrorWhileWalking, new List<SemanticSqlFinding>());
}
