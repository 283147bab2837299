/*
 * Reports a tautology when the construct is an expression whose Reduce() result is the boolean
 * constant true; in every other case, including constructs that are not expressions, it yields
 * nothing.
 */
using System.Collections.Generic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers;

public class TautologyTagger : ISqlTagger
{
    public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
    {
        if (input is not ExpressionConstruct expressionConstruct)
        {
            yield break;
        }

        if (expressionConstruct.Expression.Reduce() is not BooleanConstantSqlExpression
            {
                Value: true
            })
        {
            yield break;
        }

        // Each construct yields at most one finding, and that finding carries the input's own
        // context.
        yield return new SemanticSqlFinding(SemanticSqlFindingType.Tautology, input.Context);
    }
}
