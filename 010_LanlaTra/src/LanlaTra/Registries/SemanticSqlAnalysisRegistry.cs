/*
 * An Autofac module that wires SQL semantic analysis. It registers every discovered dialect and
 * tagger as collections, one shared rules processor, and a caching wrapper around the analyzer.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Taggers;

namespace LanlaTra.Registries
{
    /// <summary>
    /// Registers all of the SQL semantic analysis related components used in
    /// the SQL rule processor
    /// </summary>
    public class SemanticSqlAnalysisRegistry : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // Each discovered type is registered under the same service, so resolving
            // IEnumerable<ISqlSemanticDialect> returns all of them.
            builder.RegisterTypesOf<ISqlSemanticDialect>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISqlSemanticDialect>();

            builder.RegisterTypesOf<ISqlTagger>(TypeDiscoveryContainer.ServiceImplementations)
                .As<ISqlTagger>();

            builder.RegisterType<SemanticSqlRulesProcessor>()
                .As<ISemanticSqlRulesProcessor>()
                .SingleInstance();

            // ISemanticSqlAnalyzer resolves to CachingSemanticSqlAnalyzer wrapping the registered
            // analyzer.
            builder.RegisterDecorator<CachingSemanticSqlAnalyzer, ISemanticSqlAnalyzer>();
        }
    }
}
