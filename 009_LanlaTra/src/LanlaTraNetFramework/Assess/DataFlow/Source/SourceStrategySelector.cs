/*
 * Chooses which ISourceStrategy handles a source rule, trying checks in a fixed order. It looks at
 * the deserializer flag first, then the ASMX rule name, then a few exact method signatures, then
 * the return type, and falls back to the object strategy. All strategy instances are injected or
 * built once in the constructor and shared by every rule that selects them. The two
 * NameValueCollection strategies differ only in isCollectionTargeted.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Assess.DataFlow.Source.Creation;
using LanlaTra.Assess.DataFlow.Source.Creation.Strategies;
namespace LanlaTraNetFramework.Assess.DataFlow.Source;

public class SourceStrategySelector
{
	private readonly ISourceStrategy _asmxStrategy;

	private readonly ISourceStrategy _cookieValueStrategy;

	private readonly ISourceStrategy _deserializerStrategy;

	private readonly ISourceStrategy _enumerableStringStrategy;

	private readonly ISourceStrategy _keyValuePairStrategy;

	private readonly ISourceStrategy _nameValueCollectionStrategy;

	private readonly ISourceStrategy _targetedNameValueCollectionStrategy;

	private readonly ISourceStrategy _objectStrategy;

	private readonly ISourceStrategy _rawUrlStrategy;

	private readonly ISourceStrategy _stringArrayStrategy;

	private readonly ISourceStrategy _stringStrategy;

	private readonly ISourceStrategy _stringWithSourceNameStrategy;

	private readonly ISourceStrategy _uriSourceStrategy;

	public SourceStrategySelector(SourceEventBuilder eventBuilder, AssessContextInserter assessContextInserter, AsmxSoapSourceStrategy asmxStrategy, CookieValueSourceStrategy cookieValueStrategy, DeserializerSourceStrategy deserializerStrategy, EnumerableStringSourceStrategy enumerableStringStrategy, KeyValuePairSourceStrategy keyValuePairStrategy, ObjectSourceStrategy objectStrategy, RawUrlSourceStrategy rawUrlStrategy, StringArraySourceStrategy stringArrayStrategy, StringSourceStrategy stringStrategy, StringWithSourceNameStrategy stringWithSourceNameStrategy, UriSourceStrategy uriSourceStrategy)
	{
		_asmxStrategy = asmxStrategy;
		_cookieValueStrategy = cookieValueStrategy;
		_deserializerStrategy = deserializerStrategy;
		_enumerableStringStrategy = enumerableStringStrategy;
		_keyValuePairStrategy = keyValuePairStrategy;
		_objectStrategy = objectStrategy;
		_rawUrlStrategy = rawUrlStrategy;
		_stringArrayStrategy = stringArrayStrategy;
		_stringStrategy = stringStrategy;
		_stringWithSourceNameStrategy = stringWithSourceNameStrategy;
		_uriSourceStrategy = uriSourceStrategy;
		// Untargeted instance used for NameValueCollection return types in general.
		_nameValueCollectionStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, isCollectionTargeted: false);
		// Targeted instance, returned only for HttpRequest.get_Params.
		_targetedNameValueCollectionStrategy = new NameValueCollectionSourceStrategy(eventBuilder, assessContextInserter, isCollectionTargeted: true);
	}

	public ISourceStrategy Select(SourceRule rule)
	{
		// The deserializer flag takes precedence over the rule name and signature, so a
		// deserializer rule never reaches the other checks.
		if (rule.IsDeserializer)
		{
			return _deserializerStrategy;
		}
		// This literal matches AsmxSoapSourceStrategy.RuleId, tying the rule to that strategy by
		// name rather than by signature.
		if (rule.Name == "ASMX SOAP Sources")
		{
			return _asmxStrategy;
		}
		// Exact signatures are checked before return types; get_Params returns
		// NameValueCollection, but it gets the targeted strategy instead of the untargeted one
		// here.
		switch (rule.MethodSignature)
		{
		case "System.Collections.Specialized.NameValueCollection System.Web.HttpRequest.get_Params()":
			return _targetedNameValueCollectionStrategy;
		case "System.String System.Net.Http.Headers.CookieState.get_Value()":
			return _cookieValueStrategy;
		case "System.String System.Web.HttpRequest.get_RawUrl()":
			return _rawUrlStrategy;
		case "System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<System.String,System.String>> System.Net.Http.HttpRequestMessageExtensions.GetQueryNameValuePairs(System.Net.Http.HttpRequestMessage)":
			return _keyValuePairStrategy;
		}
		// Only the return type is compared here, so any method returning System.String, for
		// example, maps to the string strategy unless an earlier check matched.
		switch (rule.SigInfo.ReturnType)
		{
		case "System.String":
			// CookieState.get_Name also returns System.String, but it is routed to the strategy
			// that carries a source name.
			if (rule.MethodSignature == "System.String System.Net.Http.Headers.CookieState.get_Name()")
			{
				return _stringWithSourceNameStrategy;
			}
			return _stringStrategy;
		case "System.String[]":
			return _stringArrayStrategy;
		case "System.Collections.Generic.IEnumerable<System.String>":
			return _enumerableStringStrategy;
		case "System.Collections.Specialized.NameValueCollection":
			// A NameValueCollection returned by a member of System.Web.HttpCookie breaks out of
			// the switch and falls through to the object strategy.
			if (rule.SigInfo.ClassType == "System.Web.HttpCookie")
			{
				break;
			}
			return _nameValueCollectionStrategy;
		case "System.Uri":
			return _uriSourceStrategy;
		}
		// Reached for return types not listed above and for the HttpCookie case.
		return _objectStrategy;
	}
}
