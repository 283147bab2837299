/*
 * Registers the semantic SQL analysis services in an Autofac module: every discovered tagger and
 * dialect implementation, a shared rules processor and a caching decorator for the analyzer.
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
            // Registering all implementations under one interface lets consumers resolve them
            // together as a collection.
            builder.RegisterTypesOf<ISqlTagger>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISqlTagger>();

            builder.RegisterTypesOf<ISqlSemanticDialect>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISqlSemanticDialect>();

            builder.RegisterType<SemanticSqlRulesProcessor>()
                .As<ISemanticSqlRulesProcessor>()
                .SingleInstance();

            builder.RegisterDecorator<CachingSemanticSqlAnalyzer, ISemanticSqlAnalyzer>();
        }
    }
}
