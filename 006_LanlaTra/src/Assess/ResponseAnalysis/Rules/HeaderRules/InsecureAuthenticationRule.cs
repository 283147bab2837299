/*
 * Reports responses that offer Basic or Digest authentication through a WWW-Authenticate header.
 * Each matching header yields its own finding, so a response that offers both schemes in two
 * headers gives two findings. The evidence holds the header name and a snippet of the value made
 * by StringUtil.Snippet with a length argument of 20.
 */
using System;
using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;
using DalteNo.Configurations;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class InsecureAuthenticationRule : DisableAwareRule, IHeaderRule
    {
        private const string AuthHeader = "WWW-Authenticate";
        private const string AuthBasic = "Basic";
        private const string AuthDigest = "Digest";
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("InsecureAuthenticationRule");
        public string Name => "insecure-auth-protocol";
        public bool Enabled => IsEnabled;

        public InsecureAuthenticationRule(IConfiguration config) : base("insecure-auth-protocol", config)
        {
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            if (!Enabled)
            {
                yield break;
            }
            // A null header list and an empty one both give no finding.
            if (response.ResponseHeaders != null)
            {
                if (response.ResponseHeaders.Count == 0)
                {
                    yield break;
                }
                foreach (var header in response.ResponseHeaders)
                {
                    if (header.Name.Equals(AuthHeader, StringComparison.OrdinalIgnoreCase))
                    {
                        // The scheme is matched as a case-insensitive prefix of the value, so
                        // "basic realm=x" matches, while a value that lists another scheme first,
                        // such as "Bearer, Basic", does not.
                        if (header.Value.StartsWith(AuthBasic, StringComparison.OrdinalIgnoreCase)
                            || header.Value.StartsWith(AuthDigest, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.Debug(() => $"SensorFinding [{Name}] found for: {header.Value}");
                            yield return new FindingSensors(Name, response.ServerPath, response.ApplicationPath)
                            {
                                Evidence = $"WWW-Authenticate: {Common.Utilities.StringUtil.Snippet(header.Value, 20)}"
                            };
                        }
                    }
                }
            }
        }
    }
}
