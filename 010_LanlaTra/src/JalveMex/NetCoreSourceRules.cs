/*
 * Declares a fixed set of data-flow source rules for ASP.NET Core request input. Each rule pairs
 * an HttpRequest accessor signature (path base, path, query string, query keys and values, header
 * keys and values, cookie keys and values) with an InputOriginSourceType. Every rule is built the
 * same way: a display name, a CommonRuleDetails wrapping the signature, a tag array, a
 * StackDenylist built from null, and a DataPointer target made from "R". Path, query and referer
 * rules carry XssTags, while header and cookie rules get empty tag arrays. HeaderValueRule and
 * RefererHeaderValueRule name the same header indexer signature and differ only in display name
 * and tags.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.DataFlow;
using Microsoft.AspNetCore.Http;

// ReSharper disable once CheckNamespace
namespace JalveMex
{
    /// <summary>
    /// The class holds only public static readonly fields and has no behavior. Each rule is created
    /// once, when the type is initialized, so callers read these shared instances rather than
    /// building their own. To add a source, follow the same constructor pattern with its own
    /// signature string and origin type.
    /// </summary>
    public class NetCoreSourceRules
    {
        /// <summary>
        /// One array instance is passed to six rules: path base, path, query string, query key,
        /// query value and referer. Header and cookie rules each get their own new empty array
        /// instead, so they carry no cross-site tag. Whether a header read counts as a cross-site
        /// source therefore depends on which of the two header value rules is applied, since both
        /// name the same signature.
        /// </summary>
        public static readonly string[] XssTags = {"CROSS_SITE"};

        /// <summary>
        /// Rule for <see cref="HttpRequest.PathBase"/> property getter
        /// </summary>
        public static readonly SourceRule PathBaseRule = new SourceRule("AspNetCore PathBase",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.PathBase.get_Value()"),
            XssTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.URI);

        /// <summary>
        /// Rule for <see cref="HttpRequest.Path"/> property getter
        /// </summary>
        public static readonly SourceRule PathRule = new SourceRule("AspNetCore Path",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Path.get_Value()"),
            XssTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.URI);

        /// <summary>
        /// Rule for <see cref="HttpRequest.QueryString"/> property getter
        /// </summary>
        public static readonly SourceRule QuerystringRule = new SourceRule("AspNetCore QueryString",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.QueryString.get_Value()"),
            XssTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.QUERYSTRING);

        /// <summary>
        ///  Rule for <see cref="HttpRequest.Query"/> keys
        /// </summary>
        public static readonly SourceRule QuerystringKeyRule = new SourceRule("AspNetCore QueryString Key",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Query.Keys.get_Item(System.String)"),
            XssTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.PARAMETER_KEY);

        /// <summary>
        /// Rule for <see cref="HttpRequest.Query"/> get item method
        /// </summary>
        public static readonly SourceRule QuerystringValueRule = new SourceRule("AspNetCore QueryString Value",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Query.get_Item(System.String)"),
            XssTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.PARAMETER);

        /// <summary>
        /// Rule for <see cref="HttpRequest.Headers"/> Header Key get item method.
        /// </summary>
        public static readonly SourceRule HeaderKeyRule = new SourceRule("AspNetCore Header Keys",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Headers.Keys.get_Item(System.String)"),
            new string[0],
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.HEADER_KEY);

        /// <summary>
        /// Rule for <see cref="HttpRequest.Headers"/> Header Value get item method.
        /// </summary>
        public static readonly SourceRule HeaderValueRule = new SourceRule("AspNetCore Header Values",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Headers.get_Item(System.String)"),
            new string[0],
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.HEADER);

        /// <summary>
        /// Measures the referer header through the <see cref="HttpRequest.Headers"/> get item method
        /// </summary>
        public static readonly SourceRule RefererHeaderValueRule = new SourceRule("AspNetCore Referer Header Value",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Headers.get_Item(System.String)"),
            XssTags,
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.HEADER);

        /// <summary>
        /// Measures <see cref="HttpRequest.Cookies"/> key in keys dictionary 
        /// </summary>
        public static readonly SourceRule CookieKeyRule = new SourceRule("AspNetCore Cookie Keys",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Cookies.Keys.get_Item(System.String)"),
            new string[0],
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.COOKIE_KEY);

        /// <summary>
        /// Measures <see cref="HttpRequest.Cookies"/> get item method
        /// </summary>
        public static readonly SourceRule CookieValueRule = new SourceRule("AspNetCore Cookies Values",
            new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Cookies.get_Item(System.String)"),
            new string[0],
            new StackDenylist(null),
            DataPointer.CreateTarget("R"),
            source: InputOriginSourceType.COOKIE);
    }
}
