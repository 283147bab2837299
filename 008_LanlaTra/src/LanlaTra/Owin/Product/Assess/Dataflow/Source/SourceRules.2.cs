namespace LanlaTra.Owin.Product.Assess.DataFlow.Source
{
    using System;
    using DalteNo.Policy.Dataflow;
    using DalteNo.TeamServerMessages.Finding.Event;
    using LanlaTra.Instrumentation;
    using LanlaTra.Instrumentation.Policy;
    using LanlaTra.Instrumentation.Policy.DataFlow;

    /// <summary>
    /// Houses all the SourceRule objects that are used to build Source Actions
    /// </summary>
    public static class SourceRules
    {
        /// <summary>
        /// Tags considered XSS when flowing from a source for Microsoft Owin
        /// </summary>
        private static readonly EventTag[] XssTags = { EventTag.Xss };

        /// <summary>
        /// Source rule to match the IOwinRequest PathBase getter
        /// </summary>
        public static SourceRule PathBaseRule { get; } =
            new SourceRule(
                                "Microsoft Owin PathBase",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.PathBase.get_Value()"),
                                XssTags,
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.URI);

        /// <summary>
        /// Source rule to match the IOwinRequest Path getter
        /// </summary>
        public static SourceRule PathRule { get; } =
            new SourceRule(
                                "Microsoft Owin Path",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Path.get_Value()"),
                                XssTags,
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.URI);

        /// <summary>
        /// Source rule to match the IOwinRequest QueryString getter
        /// </summary>
        public static SourceRule QueryStringRule { get; } =
            new SourceRule(
                                "Microsoft Owin QueryString",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.QueryString.get_Value()"),
                                XssTags,
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.QUERYSTRING);

        /// <summary>
        /// Source rule to match the IOwinRequest QueryString Key getter
        /// </summary>
        public static SourceRule QueryStringKeyRule { get; } =
            new SourceRule(
                                "Microsoft Owin QueryString Key",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Query.Keys.get_Item(System.String)"),
                                XssTags,
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.PARAMETER_KEY);

        /// <summary>
        /// Source rule to match the IOwinRequest QueryString Value getter
        /// </summary>
        public static SourceRule QueryStringValueRule { get; } =
            new SourceRule(
                                "Microsoft Owin QueryString Value",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Query.Get(System.String)"),
                                XssTags,
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.PARAMETER);

        /// <summary>
        /// Source rule to match the Header Keys getter
        /// </summary>
        public static SourceRule HeaderKeyRule { get; } =
            new SourceRule(
                                "Microsoft Owin Header Keys",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Headers.Keys.get_Item(System.String)"),
                                new EventTag[] { },
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.HEADER_KEY);

        /// <summary>
        /// Source rule to match the Header comma separated values getter
        /// </summary>
        public static SourceRule HeaderCommaSeparatedValueRule { get; } =
            new SourceRule(
                                "Microsoft Owin Header Values",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Headers.GetCommaSeparatedValues(System.String)"),
                                new EventTag[] { },
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.HEADER);

        /// <summary>
        /// Source rule to match the IOwinRequest Headers GetCommaSeparatedValues call, specifically the Referer Header
        /// </summary>
        public static SourceRule ReferrerHeaderCommaSeparatedValueRule { get; } =
           new SourceRule(
                               "Microsoft Owin Referer Header Values",
                               new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Headers.GetCommaSeparatedValues(System.String)"),
                               XssTags,
                               new StackDenylist(),
                               DataPointer.CreateTarget("R"),
                               redefineSourceObject: false,
                               sourceType: InputOriginSourceType.HEADER);

        /// <summary>
        /// Source rule to match the Header Value Getter
        /// </summary>
        public static SourceRule HeaderValueRule { get; } =
            new SourceRule(
                                "Microsoft Owin Header Values",
                                new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Headers.get_Item(System.String)"),
                                new EventTag[] { },
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.HEADER);

        /// <summary>
        /// Source rule to match the IOwinRequest Headers Item getter, specifically the Referer Header
        /// </summary>
        public static SourceRule RefererHeaderValueRule { get; } =
           new SourceRule(
                               "Microsoft Owin Referer Header Values",
                               new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Headers.get_Item(System.String)"),
                               XssTags,
                               new StackDenylist(),
                               DataPointer.CreateTarget("R"),
                               redefineSourceObject: false,
                               sourceType: InputOriginSourceType.HEADER);

        /// <summary>
        /// Source rule to match the CookieKeys Keys getter
        /// </summary>
        public static SourceRule CookieKeyRule { get; } =
           new SourceRule(
                               "Microsoft Owin Cookie Keys",
                               new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Cookies.Keys.get_Item(System.String)"),
                               new EventTag[] { } ,
                               new StackDenylist(),
                               DataPointer.CreateTarget("R"),
                               redefineSourceObject: false,
                               sourceType: InputOriginSourceType.COOKIE_KEY);

        /// <summary>
        /// Source rule to match the Cookies Values getter
        /// </summary>
        public static SourceRule CookieValueRule { get; } =
           new SourceRule(
                               "Microsoft Owin Cookies Values",
                               new CommonRuleDetails("System.String Microsoft.Owin.IOwinRequest.Cookies.get_Item(System.String)"),
                               new EventTag[] { },
                               new StackDenylist(),
                               DataPointer.CreateTarget("R"),
                               redefineSourceObject: false,
                               sourceType: InputOriginSourceType.COOKIE);

        /// <summary>
        /// Source rule to match the Body getter
        /// </summary>
        public static SourceRule BodyRule { get; } =
            new SourceRule(
                                "Microsoft Owin Body",
                                new CommonRuleDetails("System.IO.Stream Microsoft.Owin.IOwinRequest.Body.get_Value()"),
                                XssTags,
                                new StackDenylist(),
                                DataPointer.CreateTarget("R"),
                                redefineSourceObject: false,
                                sourceType: InputOriginSourceType.BODY);
    }
}
