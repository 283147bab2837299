/*
 * Marks the current request when a sink runs that could lead to unsafe Entity Framework usage.
 * Enter writes true under ProtectMetadataKey in the request's protect context.
 * ExecuteSemanticAnalysisDecider reads that key and forces semantic SQL analysis for the rest of
 * the request. When no request or protect context exists, nothing is recorded.
 */
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Protect.MethodEventHandlers;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Protect.Rules.SqlInjection;

public class EntityFrameworkUnsafeMethodEnter : IMethodEnter
{
    public const string RuleId = "EntityFrameworkUnsafeMethodEnter";

    private readonly IRequestContext _requestContext;
    private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(RuleId);
    /// <summary>
    /// The key is built from RuleId, so both classes share one constant string and cannot drift
    /// apart.
    /// </summary>
    public const string ProtectMetadataKey = $"{RuleId}.UnsafeEntityFrameworkSignaturesDetected";

    public EntityFrameworkUnsafeMethodEnter(IRequestContext requestContext)
    {
        _requestContext = requestContext;
    }

    public void Enter(ref DataFlowContext context)
    {
        var protectContext = _requestContext.Current?.ProtectContext;
        if (protectContext == null)
        {
            return;
        }

        Logger.Debug(() => "A sink executed that could introduce unsafe entity framework usage. Annotating request to enabled full analysis.");
        // Only true is ever written here, so once a request is flagged it stays flagged.
        protectContext.AddOrUpdateMetadata(ProtectMetadataKey, true);
    }
}
