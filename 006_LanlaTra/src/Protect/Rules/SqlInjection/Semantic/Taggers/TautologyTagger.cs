/*
 * Reports an expression construct as a tautology when its whole expression reduces to the boolean
 * constant true.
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
            // For example, 1 = 1 reduces through EqualOperator to true and is reported, while NULL
            // = NULL reduces to false and is not.
            if (input is ExpressionConstruct clause &&
                clause.Expression.Reduce() is BooleanConstantSqlExpression expression &&
                expression.Value == true)
            {
                yield return new SemanticSqlFinding
                {
                    Type = SemanticSqlFindingType.Tautology,
                    Contexts = input.Context
                };
            }
        }
    }
}
