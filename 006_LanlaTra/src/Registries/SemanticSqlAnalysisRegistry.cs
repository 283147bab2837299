/*
 * Autofac module for semantic SQL analysis. It registers one shared rules processor, and registers
 * every discovered dialect and tagger implementation under its interface, so consumers can resolve
 * each family as a collection.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Taggers;

namespace LanlaTra.Registries
{
    public class SemanticSqlAnalysisRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SemanticSqlRulesProcessor>()
                .As<ISemanticSqlRulesProcessor>()
                .SingleInstance();

            // Resolving ISemanticSqlAnalyzer returns a CachingSemanticSqlAnalyzer that has the
            // underlying registered analyzer injected into it.
            builder.RegisterDecorator<CachingSemanticSqlAnalyzer, ISemanticSqlAnalyzer>();

            builder.RegisterTypesOf<ISqlSemanticDialect>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISqlSemanticDialect>();

            builder.RegisterTypesOf<ISqlTagger>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISqlTagger>();
        }
    }
}
