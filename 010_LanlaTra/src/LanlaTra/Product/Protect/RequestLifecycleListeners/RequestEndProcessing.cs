using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;
using NLog;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// The end of a request as both attack listeners (AttackListener and AgentLibAttackListener) handle it:
    /// samples the confirmed attacks that had no effect, queues the confirmed ones for probe analysis,
    /// lets the request listening rules finish and clears the request's protect context.
    /// </summary>
    internal static class RequestEndProcessing
    {
        public static void Run(
            ProtectInfo protectInfo,
            ResponseDefinition response,
            IReadOnlyList<IInputTracingProtectRule> inputTracingRules,
            IReadOnlyList<IRequestListeningProtectRule> requestListeningRules,
            IExclusionManager exclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProbeAnalysisQueue probeAnalysisQueue,
            Action<ProtectInfo, IInputTracingProtectRule, List<UserInputDTM>> sendIneffectiveConfirmedAttacks,
            ILogger logger)
        {
            var protectContext = protectInfo.ProtectContext;
            var request = protectInfo.RequestData;
            try
            {
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = null;
                for (var i = 0; i < inputTracingRules.Count; i++)
                {
                    var rule = inputTracingRules[i];
                    var inputs = protectContext.GetInputs(rule.Id);
                    sendIneffectiveConfirmedAttacks(protectInfo, rule, inputs);

                    if (rule is not IProbeAnalysisProtectRule probeRule || request == null)
                    {
                        continue;
                    }

                    foreach (var input in inputs.Where(x => x.ConfirmedAttack))
                    {
                        stack ??= stackTraceProvider.GenerateProtectStackTrace();
                        probeAnalysisQueue.Enqueue(new ProbeAnalysisInformation
                        {
                            Input = input,
                            Rule = probeRule,
                            Request = new HttpRequestDTM
                            {
                                Uri = request.Uri,
                                Protocol = request.Protocol,
                                Port = request.Port ?? 0,
                                Method = request.Method,
                                Version = request.Version,
                                Querystring = request.QueryString,
                                Headers = request.Headers.ToDictionary(h => h.Key, h => h.Value),
                                Parameters = request.Parameters.ToDictionary(p => p.Key, p => p.Value),
                                Body = request.Body
                            },
                            ContentType = request.ContentType,
                            Stack = stack
                        });
                    }
                }

                for (var i = 0; i < requestListeningRules.Count; i++)
                {
                    var rule = requestListeningRules[i];
                    if (!exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, request?.Uri, out _))
                    {
                        rule.OnRequestEnd(protectInfo, response);
                    }
                }
            }
            catch (AttackBlockedException)
            {
                throw;
            }
            catch (Exception e)
            {
                logger.Error(e, "OnRequestEnd: Unexpected error on request end.");
            }
            finally
            {
                protectContext.Clear();
            }
        }
    }
}
