/*
 * Wires the server file analysis feature into Autofac: a filesystem sensor client, four families
 * of analysis rules discovered among the service implementation types, and a decorator around the
 * config vulnerability builder. Each rule family is registered under its own interface, so all of
 * its implementations can be resolved together as an IEnumerable.
 */
using Autofac;
using DalteNo.Autofac;
using DalteNo.Autofac.Conventions;
using LanlaTra.AspNet.Assess.FileAnalysis;
using LanlaTra.AspNet.Assess.FileAnalysis.Builders;
using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.AspxRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ConfigRules;
using LanlaTra.AspNet.Assess.FileAnalysis.Rules.ServerConfigRules;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerFile;

namespace LanlaTra.AspNet.Registries
{
	/// <summary>
	/// This module is responsible for registering things in the Autofac container
	/// that is related to the server file analysis features
	/// </summary>
	public class FileAnalysisRegistry : Module
	{
		protected override void Load(ContainerBuilder builder)
		{
			//filesystem
			builder.RegisterType<InstalledAgentSensorClient>()
				.As<ISensorClient>();

			builder.RegisterTypesOf<IConfigFileRule>(TypeDiscoveryContainer.ServiceImplementations)
				.As<IConfigFileRule>();

			builder.RegisterTypesOf<IAspxFileRule>(TypeDiscoveryContainer.ServiceImplementations)
				.As<IAspxFileRule>();

			builder.RegisterTypesOf<IServerConfigRule>(TypeDiscoveryContainer.ServiceImplementations)
				.As<IServerConfigRule>();

			builder.RegisterTypesOf<IServerFileRule>(TypeDiscoveryContainer.ServiceImplementations)
				.As<IServerFileRule>();

			// Autofac's RegisterDecorator wraps whatever IConfigVulnerabilityBuilder gets resolved
			// in a ConfigEvidenceVulnerabilityBuilder; it adds no base implementation, so another
			// registration must supply one.
			builder.RegisterDecorator<ConfigEvidenceVulnerabilityBuilder, IConfigVulnerabilityBuilder>();
		}
	}
}
