/*
 * Registers the SQL semantic analysis services in the DryIoc container, with T-SQL as the dialect.
 */
using DalteNo.DryIoc.Extensions;
using LanlaTra.Antlr;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects;
using DryIoc;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories;

namespace LanlaTra.Registries
{
	public class SqlSemanticAnalysisRegistry : IContainerRegistry
	{
		public void Register(IRegistrator container)
		{
			// Only the rules processor is a singleton; the rest use the container's default reuse,
			// which in DryIoc is transient.
			container.Register<ISqlSemanticRulesProcessor, SemanticSqlRulesProcessor>(Reuse.Singleton);
			container.Register<ISqlSemanticAnalyzer, SemanticSqlAnalyzer>();
			container.Register<IParseTreeWalkerMultiplexer, ParseTreeWalkerMultiplexer>();
			container.Register<ISqlSemanticDialect, TSqlDialect>();
			// These four listeners are registered by concrete type rather than behind an
			// interface.
			container.Register<StatementSqlListener>();
			container.Register<UnionSqlListener>();
			container.Register<FunctionSqlListener>();
			container.Register<ExpressionSqlListener>();
			// Four implementations share the ISqlTagger service, so resolving a collection of it
			// yields all of them.
			container.Register<ISqlTagger, ChainingSqlTagger>();
			container.Register<ISqlTagger, SuspiciousUnionSqlTagger>();
			container.Register<ISqlTagger, DangerousFunctionSqlTagger>();
			container.Register<ISqlTagger, TautologyTagger>();
			container.Register<IOperatorFactory, OperatorFactory>();
			container.Register<IFunctionFactory, FunctionFactory>();
			container.Register<IConditionFactory, ConditionFactory>();
			container.Register<IFlowControlFactory, FlowControlFactory>();
		}
	}
}
