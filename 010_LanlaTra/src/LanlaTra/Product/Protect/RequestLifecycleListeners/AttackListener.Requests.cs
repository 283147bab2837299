using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Model;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Product.Shared.Exclusions;

namespace LanlaTra.Product.Protect.RequestLifecycleListeners
{
    /// <summary>
    /// The request's later inputs (parameters, body parts, uploaded file names) and its end.
    /// </summary>
    public partial class AttackListener
    {
        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string name, IList<string> values)> parameters)
        {
            if (!IsEnabled)
            {
                return;
            }

            var uri = protectInfo.RequestData?.Uri;
            var hasParameterExclusions = _exclusionManager.HasParameterExclusions(ExclusionMode.Protect);
            foreach (var (name, values) in parameters)
            {
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out _)
                        || (hasParameterExclusions && _exclusionManager.IsInputExclusion(ExclusionMode.Protect, rule.Id, uri, ExclusionInputType.PARAMETER, name, out _)))
                    {
                        continue;
                    }

                    if (!string.IsNullOrEmpty(name) && rule.AppliesToInputType(UserInputType.PARAMETER_NAME))
                    {
                        ScanParameterName(protectInfo, rule, name, values.FirstOrDefault());
                    }

                    if (rule.AppliesToInputType(UserInputType.PARAMETER_VALUE))
                    {
                        foreach (var value in values.Where(v => !string.IsNullOrEmpty(v)))
                        {
                            ScanParameterValue(protectInfo, rule, name, value, UserInputDocumentType.NORMAL, null);
                        }
                    }
                }
            }
        }

        public void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputs)
        {
            foreach (var input in inputs)
            {
                OnBodyInputReceived(protectInfo, input);
            }
        }

        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            if (!IsEnabled)
            {
                return;
            }

            var uri = protectInfo.RequestData?.Uri;
            foreach (var fileName in fileNames.Where(f => !string.IsNullOrEmpty(f)))
            {
                for (var i = 0; i < _enabledInputTracingRules.Count; i++)
                {
                    var rule = _enabledInputTracingRules[i];
                    if (rule.AppliesToInputType(UserInputType.MULTIPART_NAME)
                        && !_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, rule.Id, uri, out _))
                    {
                        ScanMultipartName(protectInfo, rule, fileName);
                    }
                }
            }
        }

        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            if (!IsEnabled || protectInfo.ProtectContext == null)
            {
                return;
            }

            RequestEndProcessing.Run(protectInfo, response, _enabledInputTracingRules, _enabledRequestListeningRules,
                _exclusionManager, _stackTraceProvider, _probeAnalysisQueue, SendIneffectiveConfirmedAttacks, Logger);
        }
    }
}
