/*
 * Autofac module for semantic SQL analysis: one shared rules processor, dialect and tagger
 * implementations found by the convention helper, and a caching decorator around the analyzer.
 */
using Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers;

namespace LanlaTra.Registries
{
    public class SemanticSqlAnalysisRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SemanticSqlRulesProcessor>().As<ISemanticSqlRulesProcessor>().SingleInstance();
            // Registering several types under one interface lets a consumer take all of them as an
            // IEnumerable.
            builder.RegisterTypesOf<ISqlSemanticDialect>(TypeDiscoveryContainer.ServiceImplementations).As<ISqlSemanticDialect>();
            // The analyzer itself is registered elsewhere; this only wraps it.
            builder.RegisterDecorator<CachingSemanticSqlAnalyzer, ISemanticSqlAnalyzer>();
            builder.RegisterTypesOf<ISqlTagger>(TypeDiscoveryContainer.ServiceImplementations).As<ISqlTagger>();
        }
    }
}
