/*
 * Runs a source rule at an instrumented call. It resolves the rule's target from the dataflow
 * context and lets an optional cancel condition veto it. It then hands the target to the source
 * strategy and finally notifies the optional after-source action.
 */
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Product.Assess.Dataflow.Source.Cancellation;
using LanlaTra.Product.Assess.Dataflow.Source.Creation.Strategies;
using LanlaTra.Product.Assess.Dataflow.Source.Post;

namespace LanlaTra.Product.Assess.Dataflow.Source;

/// <summary>
/// Action run on a Source node.
/// </summary>
public class SourceAction : IDataflowAction
{
    public SourceRule Rule { get; protected set; }
    private readonly ISourceCancelCondition _cancelCondition;
    private readonly ISourceStrategy _sourceStrategy;
    private readonly IAfterSourceAction _afterSourceAction;

    /// <inheritdoc />
    public SourceAction(SourceRule rule, ISourceCancelCondition cancelCondition, ISourceStrategy sourceStrategy, IAfterSourceAction afterSourceAction)
    {
        Rule = rule;
        _cancelCondition = cancelCondition;
        _sourceStrategy = sourceStrategy;
        _afterSourceAction = afterSourceAction;
    }

    /// <inheritdoc />
    public void Execute(ref DataflowContext context)
    {
        var target = context.GetSpecifiedObject(Rule.Target);
        // A null target ends the action before the cancel condition, the strategy or the
        // after-action runs.
        if (target is null)
        {
            return;
        }

        if (_cancelCondition is not null)
        {
            if (_cancelCondition.ShouldCancelSource(ref context))
            {
                return;
            }
        }

        _sourceStrategy.Execute(Rule, ref context, target);
        // Runs only after the strategy returns, and is skipped whenever cancellation or a null
        // target returned early.
        _afterSourceAction?.SourceActionCompleted(Rule, ref context);
    }
}
