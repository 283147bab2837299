/*
 * Declares the state that protect rules share through one context object: whether the request has
 * started, parameters queued before that, allow-list status, client and forwarded addresses, the
 * XML context, virtual-patch matching progress, user inputs saved per rule id, resolved paths and
 * keyed metadata.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Product.Protect.Rules.Xxe;
using LanlaTra.Protect.VirtualPatches;


namespace LanlaTra.Product.Protect.Rules
{

    public interface IProtectContext
    {
        bool RequestStarted { get; set; }

        /// <summary>
        /// Each entry pairs one parameter name with all of its values, so a name with several
        /// values fits in a single entry.
        /// </summary>
        List<(string parameterName, IList<string> parameterValues)> ParametersPendingRequestStart { get; }

        bool IsAllowListed { get; set; }

        IPAddress RemoteIpAddress { get; }

        List<IPAddress> ForwardedIpAddresses { get; }

        string LogSource { get; }

        /// <summary>
        /// Gets or sets the Xxe context associated with this instance of the <seealso cref="IProtectContext"/> in
        /// the <see cref="Protect.Rules"/> namespace.
        /// </summary>
        XmlContext XmlContext { get; set; }

        void AddPendingParameter(string parameterName, IList<string> parameterValues);
        void PopulateVirtualPatchProgress(IReadOnlyList<VirtualPatch> virtualPatches);
        ConditionMatchingProgress GetProgressForVirtualPatch(string patchName);
        List<UserInputDTM> GetInputs(string ruleId);
        void Clear();
        void SaveInput(string ruleId, UserInputDTM input, ICollection<string> filters);
        void SaveResolvedPath(string path, UserInputDTM input);
        bool TryGetResolvedPath(string path, out UserInputDTM input);
        void AddOrUpdateMetadata(string key, object obj);
        bool TryGetMetadata(string key, [NotNullWhen(true)] out object result);
        /// <summary>
        /// With NotNullWhen(true), a true return tells nullable analysis that result is non-null;
        /// the generic overload returns the value already typed as T.
        /// </summary>
        bool TryGetMetadata<T>(string key, [NotNullWhen(true)] out T result);
        bool HasInput(string ruleId, UserInputType inputType, string inputValue);
    }
}
