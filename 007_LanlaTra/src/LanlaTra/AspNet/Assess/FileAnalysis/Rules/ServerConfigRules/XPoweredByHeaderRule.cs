/*
 * Reports a finding when the X-Powered-By response header is still present after the server-level
 * and application-level custom header settings are combined. Evaluate starts from the headers that
 * the server configuration adds. It then applies the web.config customHeaders section on top of
 * them and looks for the header name, ignoring case. The finding cites the server file when that
 * file itself adds the header, and cites the web.config section otherwise.
 */
using System;
using System.Collections.Generic;

using LanlaTra.AspNet.Assess.FileAnalysis.ConfigFile;
using LanlaTra.AspNet.Assess.FileAnalysis.ServerConfig;

namespace LanlaTra.AspNet.Assess.FileAnalysis.Rules.ServerConfigRules
{
	public class XPoweredByHeaderRule : IServerConfigRule
	{
		private const string _xPoweredByHeaderName = "X-Powered-By";

		/// <inheritdoc cref="IRule.Id" />
		public string Id => "x-powered-by-header";

		/// <inheritdoc cref="IServerConfigRule.Evaluate" />
		public LanlaTra.Model.Trace.FindingSensors Evaluate(IApplicationHostConfig serverConfig, IWebConfigFile webConfig)
		{
			var applicationHeadersSection = webConfig.GetConfigSection(SectionName.CustomHeaders);
			// With no web.config section, the server's headers are used as they are; otherwise the
			// application's clear, add and remove entries are applied to a copy of them.
			var effectiveHeaders = DetermineEffectiveHeaders(serverConfig, applicationHeadersSection);
			if (!ContainsKeyIgnoreCase(effectiveHeaders))
			{
				return null;
			}
			
			// Example: the server adds X-Powered-By and web.config does not remove it, so the
			// finding cites the server file even though the application could have removed the
			// header.
			return ServerConfigAddsHeader(serverConfig.AddedHeaders)
				? CreateVulnerability(serverConfig.GetConfigSection(SectionName.CustomHeaders), serverConfig.FilePath)
				: CreateVulnerability(applicationHeadersSection, webConfig.FilePath);
		}

		private Dictionary<string, string> DetermineEffectiveHeaders(IApplicationHostConfig serverConfig, IConfigSection applicationHeadersSection)
		{
			if (applicationHeadersSection == null)
			{
				return serverConfig.AddedHeaders;
			}
			var headerParser = new CustomerHeaderParser();
			return headerParser.Parse(applicationHeadersSection.Node, serverConfig.AddedHeaders);
		}

		private bool ServerConfigAddsHeader(Dictionary<string, string> serverAddedHeaders)
		{
			if (serverAddedHeaders == null)
			{
				return false;
			}
			return ContainsKeyIgnoreCase(serverAddedHeaders);
		}

		private static bool ContainsKeyIgnoreCase(Dictionary<string, string> headers)
		{
			foreach (var header in headers)
			{
				if (string.Equals(header.Key, _xPoweredByHeaderName, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}
			return false;
		}

		private LanlaTra.Model.Trace.FindingSensors CreateVulnerability(IConfigSection configSection, string filePath)
		{
			return new LanlaTra.Model.Trace.FindingSensors(Id)
			{
				RuleId = Id,
				Properties = new Dictionary<string, string>
				{
					{ "path", filePath },
					{ "snippet", configSection.Snippet },
				},
			};
		}
	}
}
