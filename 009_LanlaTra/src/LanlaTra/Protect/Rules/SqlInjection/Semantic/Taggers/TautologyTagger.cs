/*
 * Reports one Tautology finding for an expression construct whose Reduce result is a
 * BooleanConstantSqlExpression holding true. Any other construct yields nothing.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Constants;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers
{
    public class TautologyTagger : ISqlTagger
    {
        public IEnumerable<SemanticSqlFinding> Tag(ISqlConstruct input)
        {
            // Expressions that reduce to false or to a non-constant are skipped.
            if (!(input is ExpressionConstruct predicate)
                || !(predicate.Expression.Reduce() is BooleanConstantSqlExpression value)
                || !value.Value)
            {
                yield break;
            }

            var sqlFinding = new SemanticSqlFinding
            {
                Type = SemanticSqlFindingType.Tautology,
                Contexts = input.Context
            };
            yield return sqlFinding;
        }
    }
}
