/*
 * Holds the fixed SourceRule instances that SourceProcessor passes to the event builder, one per
 * request part it reads. Each rule combines a display name, a CommonRuleDetails whose first
 * argument is a method signature string, a tag list, an empty StackDenylist, a target pointer and
 * an InputOriginSourceType. The rules differ in meaning mainly in their tags and origin types.
 * Path, query, Referer and body rules carry XssTags, while general header and cookie rules carry
 * an empty tag array. All rules are built once with the type and shared by every request.
 */
using System;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;

namespace LanlaTra.Owin.Product.Assess.Dataflow.Source
{
	public static class SourceRules
	{
		/// <summary>
		/// One array instance is shared by every rule that lists it, so changing its contents would
		/// change all of those rules at once.
		/// </summary>
		private static readonly EventTag[] XssTags = new[]
		{
			EventTag.Xss,
		};

		/// <summary>
		/// SourceProcessor uses this rule and PathRule with the redirect prefix tag; both classify
		/// input as URI.
		/// </summary>
		public static SourceRule PathBaseRule { get; } = new SourceRule(
			"Microsoft Owin PathBase",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.PathBase.get_Value()",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.URI
		);

		public static SourceRule PathRule { get; } = new SourceRule(
			"Microsoft Owin Path",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Path.get_Value()",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.URI
		);

		/// <summary>
		/// The whole query string is classed as QUERYSTRING, unlike single values, which are
		/// PARAMETER.
		/// </summary>
		public static SourceRule QueryStringRule { get; } = new SourceRule(
			"Microsoft Owin QueryString",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.QueryString.get_Value()",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.QUERYSTRING
		);

		/// <summary>
		/// Used once per distinct query key; the key also becomes the origin name of its values.
		/// </summary>
		public static SourceRule QueryStringKeyRule { get; } = new SourceRule(
			"Microsoft Owin QueryString Key",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Query.Keys.get_Item(System.String)",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.PARAMETER_KEY
		);

		/// <summary>
		/// Used for each value of a key separately, so a repeated key yields several events under
		/// this rule.
		/// </summary>
		public static SourceRule QueryStringValueRule { get; } = new SourceRule(
			"Microsoft Owin QueryString Value",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Query.Get(System.String)",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.PARAMETER
		);

		/// <summary>
		/// Header keys carry no tags; the Host key never reaches this rule.
		/// </summary>
		public static SourceRule HeaderKeyRule { get; } = new SourceRule(
			"Microsoft Owin Header Keys",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Headers.Keys.get_Item(System.String)",
				true,
				"",
				false,
				false
			),
			Array.Empty<EventTag>(),
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.HEADER_KEY
		);

		/// <summary>
		/// Shares its display name with HeaderValueRule, so only the signature string tells them
		/// apart. It is used only when a header has more than one value.
		/// </summary>
		public static SourceRule HeaderCommaSeparatedValueRule { get; } = new SourceRule(
			"Microsoft Owin Header Values",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Headers.GetCommaSeparatedValues(System.String)",
				true,
				"",
				false,
				false
			),
			Array.Empty<EventTag>(),
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.HEADER
		);

		/// <summary>
		/// The Referer counterpart of the joined-value rule; it differs by carrying XssTags.
		/// </summary>
		public static SourceRule ReferrerHeaderCommaSeparatedValueRule { get; } = new SourceRule(
			"Microsoft Owin Referer Header Values",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Headers.GetCommaSeparatedValues(System.String)",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.HEADER
		);

		/// <summary>
		/// Applied to each single value of a non-Referer, non-Host header.
		/// </summary>
		public static SourceRule HeaderValueRule { get; } = new SourceRule(
			"Microsoft Owin Header Values",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Headers.get_Item(System.String)",
				true,
				"",
				false,
				false
			),
			Array.Empty<EventTag>(),
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.HEADER
		);

		/// <summary>
		/// Same signature as HeaderValueRule, but tagged for XSS and chosen only when the key
		/// matches Referer case-insensitively.
		/// </summary>
		public static SourceRule RefererHeaderValueRule { get; } = new SourceRule(
			"Microsoft Owin Referer Header Values",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Headers.get_Item(System.String)",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.HEADER
		);

		/// <summary>
		/// Applied only to cookie keys that are not blank, which SourceProcessor checks first.
		/// </summary>
		public static SourceRule CookieKeyRule { get; } = new SourceRule(
			"Microsoft Owin Cookie Keys",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Cookies.Keys.get_Item(System.String)",
				true,
				"",
				false,
				false
			),
			Array.Empty<EventTag>(),
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.COOKIE_KEY
		);

		/// <summary>
		/// Cookie values carry no tags and are classed as COOKIE, with the cookie key as origin
		/// name.
		/// </summary>
		public static SourceRule CookieValueRule { get; } = new SourceRule(
			"Microsoft Owin Cookies Values",
			new CommonRuleDetails(
				"System.String Microsoft.Owin.IOwinRequest.Cookies.get_Item(System.String)",
				true,
				"",
				false,
				false
			),
			Array.Empty<EventTag>(),
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.COOKIE
		);

		/// <summary>
		/// The only rule whose signature returns a Stream; SourceProcessor passes it to the
		/// object-target builder rather than the string one.
		/// </summary>
		public static SourceRule BodyRule { get; } = new SourceRule(
			"Microsoft Owin Body",
			new CommonRuleDetails(
				"System.IO.Stream Microsoft.Owin.IOwinRequest.Body.get_Value()",
				true,
				"",
				false,
				false
			),
			XssTags,
			new StackDenylist(),
			DataPointer.CreateTarget("R"),
			false,
			InputOriginSourceType.BODY
		);
	}
}
