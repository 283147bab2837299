/*
 * Registers the SQL semantic analysis services in a DryIoc container. The rules processor is a
 * singleton, and the other services are registered without a reuse argument. Several services,
 * most of all the taggers, are registered as multiple implementations of one interface, so
 * together they act as a set of implementations.
 */
using DalteNo.DryIoc.Extensions;
using LanlaTra.Antlr;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects.TSql;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Factories;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers;
using DryIoc;

namespace LanlaTra.Registries
{
	/// <summary>
	/// Registers all SQL Semantic Analysis Implementation.
	/// </summary>
	public class SqlSemanticAnalysisRegistry : IContainerRegistry
	{
		/// <inheritdoc />
		public void Register(IRegistrator container)
		{
			//CORE
			container.Register<ISqlSemanticRulesProcessor, SemanticSqlRulesProcessor>(Reuse.Singleton);
			// Without a Reuse argument these use the container's default reuse, unlike the
			// singleton processor above, so the singleton keeps whatever analyzer instance it is
			// given.
			container.Register<ISqlSemanticAnalyzer, SemanticSqlAnalyzer>();
			container.Register<IParseTreeWalkerMultiplexer, ParseTreeWalkerMultiplexer>();

			//Dialects
			container.Register<ISqlSemanticDialect, TSqlDialect>();

			//Listeners
			container.Register<StatementSqlListener>();
			container.Register<UnionSqlListener>();
			container.Register<FunctionSqlListener>();
			container.Register<ExpressionSqlListener>();

			//Taggers
			container.Register<ISqlTagger, ChainingSqlTagger>();
			// Four implementations share the ISqlTagger service type; resolving
			// IEnumerable<ISqlTagger> yields all of them.
			container.Register<ISqlTagger, SuspiciousUnionSqlTagger>();
			container.Register<ISqlTagger, DangerousFunctionSqlTagger>();
			container.Register<ISqlTagger, TautologyTagger>();

			//Factories
			container.Register<IOperatorFactory, OperatorFactory>();
			container.Register<IConditionFactory, ConditionFactory>();
			container.Register<IFlowControlFactory, FlowControlFactory>();
			container.Register<IFunctionFactory, FunctionFactory>();
		}
	}
}
