/*
 * Assembles a SourceAction for a source rule by combining three pieces. The strategy comes from
 * SourceStrategySelector. The cancel condition and the after-action are both chosen by matching
 * the rule's method signature against fixed strings. Either of those two can be null, meaning the
 * action has no cancel check or no follow-up step.
 */
using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
using LanlaTra.Assess.DataFlow.Source.Cancellation;
using LanlaTra.Assess.DataFlow.Source.Post;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
namespace LanlaTraNetFramework.Assess.DataFlow.Source;

public class SourceActionFactory
{
	private readonly IAssessContext _assessContext;

	private readonly IRequestContext _requestContext;

	private readonly IStackTraceCache _stackTraceCache;

	private readonly SourceStrategySelector _strategySelector;

	public SourceActionFactory(IAssessContext assessContext, IRequestContext requestContext, IStackTraceCache stackTraceCache, SourceStrategySelector strategySelector)
	{
		_assessContext = assessContext;
		_requestContext = requestContext;
		_stackTraceCache = stackTraceCache;
		_strategySelector = strategySelector;
	}

	public SourceAction Create(SourceRule rule)
	{
		// The strategy selector always returns a strategy, so only the cancel condition and the
		// after-action can be null.
		ISourceStrategy sourceStrategy = _strategySelector.Select(rule);
		ISourceCancelCondition cancelCondition = CreateCancelCondition(rule);
		IAfterSourceAction afterAction = CreateAfterAction(rule);
		return new SourceAction(rule, _assessContext, cancelCondition, sourceStrategy, afterAction);
	}

	/// <summary>
	/// The WCF signatures are checked before StackBlacklist, so those rules get
	/// IgnoreWcfClientSources even if they also carry a blacklist.
	/// </summary>
	private ISourceCancelCondition CreateCancelCondition(SourceRule rule)
	{
		if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
		{
			return new IgnoreWcfClientSources(_stackTraceCache);
		}
		// A rule with neither a WCF signature nor any blacklist entries has no cancel condition.
		if (rule.StackBlacklist.Length > 0)
		{
			return new StackBlacklistCancelCondition(rule, _stackTraceCache);
		}
		return null;
	}

	/// <summary>
	/// GetReaderAtBodyContents, OnGetReaderAtBodyContents and Message.ToString are called on the
	/// Message itself, so the body is read from This.
	/// </summary>
	private IAfterSourceAction CreateAfterAction(SourceRule rule)
	{
		if (rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.Message.GetReaderAtBodyContents()" || rule.MethodSignature == "System.Xml.XmlDictionaryReader System.ServiceModel.Channels.BufferedMessage.OnGetReaderAtBodyContents()" || rule.MethodSignature == "System.String System.ServiceModel.Channels.Message.ToString()")
		{
			return new WcfSetRequestBody(MessageTypeLocation.This, _requestContext);
		}
		// DeserializeRequest receives the Message as its first argument, so the body is read from
		// P0.
		if (rule.MethodSignature == "void System.ServiceModel.Dispatcher.OperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])" || rule.MethodSignature == "void System.ServiceModel.Dispatcher.PrimitiveOperationFormatter.DeserializeRequest(System.ServiceModel.Channels.Message,System.Object[])")
		{
			return new WcfSetRequestBody(MessageTypeLocation.P0, _requestContext);
		}
		return null;
	}
}
