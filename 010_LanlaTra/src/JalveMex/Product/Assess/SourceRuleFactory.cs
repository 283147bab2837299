/*
 * Resolves a source rule name to a SourceRule, building it on first request and caching it for
 * later calls. Create matches ten request-data names directly, each naming one HttpRequest
 * accessor signature with its input origin and event tags. Any other name is offered to the
 * injected specialized factories in array order, and the first non-null result wins. A name that
 * nothing recognizes raises an exception instead of returning null, and such names are never
 * cached.
 */
using System;
using System.Collections.Concurrent;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy;
using LanlaTra.Instrumentation.Policy.Dataflow;
using JalveMex.Framework.AzureFunctions;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;
using OperationType = LanlaTra.Instrumentation.Policy.Dataflow.OperationType;

namespace JalveMex.Product.Assess
{
    /// <summary>
    /// Generates managed source rules. 
    /// </summary>
    public class SourceRuleFactory : ISourceRuleFactory
    {
        /// <summary>
        /// XSS event tags that should be applied to all XSS source rule events.
        /// </summary>
        public static readonly EventTag[] XssTags = { EventTag.Xss };
        /// <summary>
        /// Keyed by the exact, case-sensitive name passed to Create. Entries are only added or
        /// replaced, never removed, so they last as long as the factory.
        /// </summary>
        private readonly ConcurrentDictionary<string, SourceRule> _sourceRuleCache = new ConcurrentDictionary<string, SourceRule>();
        /// <summary>
        /// May be null, in which case only the ten built-in names resolve.
        /// </summary>
        private readonly ISpecializedSourceRuleFactory[] _specializedSourceRuleFactories;

        public SourceRuleFactory(ISpecializedSourceRuleFactory[] specializedSourceRuleFactories)
        {
            _specializedSourceRuleFactories = specializedSourceRuleFactories;
        }

        /// <summary>
        /// Two threads that miss the cache for the same name can both build a rule. Each returns
        /// its own instance, and the cache keeps whichever write came last. A null name makes the
        /// cache lookup throw ArgumentNullException before any matching.
        /// </summary>
        public SourceRule Create(string name)
        {
            if (_sourceRuleCache.TryGetValue(name, out var cached))
            {
                return cached;
            }

            // The header-values and Referer branches point at the same accessor and origin and
            // differ only in tags. The Referer rule carries XssTags, while the plain header,
            // header-key and cookie rules carry none.
            var rule = name switch
            {
                "AspNetCore PathBase" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.PathBase.get_Value()"),
                    XssTags, new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.URI,
                    null, OperationType.None),
                "AspNetCore Path" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Path.get_Value()"),
                    XssTags, new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.URI,
                    null, OperationType.None),
                "AspNetCore QueryString" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.QueryString.get_Value()"),
                    XssTags, new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.QUERYSTRING,
                    null, OperationType.None),
                "AspNetCore QueryString Key" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Query.Keys.get_Item(System.String)"),
                    XssTags, new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.PARAMETER_KEY,
                    null, OperationType.None),
                "AspNetCore QueryString Value" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Query.get_Item(System.String)"),
                    XssTags, new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.PARAMETER,
                    null, OperationType.None),
                "AspNetCore Header Keys" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Headers.Keys.get_Item(System.String)"),
                    Array.Empty<EventTag>(), new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.HEADER_KEY,
                    null, OperationType.None),
                "AspNetCore Header Values" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Headers.get_Item(System.String)"),
                    Array.Empty<EventTag>(), new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.HEADER,
                    null, OperationType.None),
                "AspNetCore Referer Header Value" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Headers.get_Item(System.String)"),
                    XssTags, new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.HEADER,
                    null, OperationType.None),
                "AspNetCore Cookie Keys" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Cookies.Keys.get_Item(System.String)"),
                    Array.Empty<EventTag>(), new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.COOKIE_KEY,
                    null, OperationType.None),
                "AspNetCore Cookies Values" => new SourceRule(name,
                    new CommonRuleDetails("System.String Microsoft.AspNetCore.Http.HttpRequest.Cookies.get_Item(System.String)"),
                    Array.Empty<EventTag>(), new StackDenylist(), DataPointer.CreateTarget("R"), false, InputOriginSourceType.COOKIE,
                    null, OperationType.None),
                _ => CreateSpecializedRules(name, _specializedSourceRuleFactories),
            };

            // Reached when the switch fell through and no specialized factory claimed the name,
            // including when the factory array was null.
            if (rule == null)
            {
                throw new Exception($"Unknown source rule name '{name}'.");
            }

            // Stored only after the null check, so an unknown name is looked up again on every
            // call and throws each time.
            _sourceRuleCache.AddOrUpdate(name, _ => rule, (_, _) => rule);

            return rule;
        }

        private static SourceRule CreateSpecializedRules(string name, ISpecializedSourceRuleFactory[] specialized)
        {
            SourceRule rule = null;

            if (specialized != null)
            {
                // The rule == null condition stops at the first factory that returns a rule. With
                // factories A, B and C, where A returns null and B returns a rule, C is never
                // asked.
                for (var i = 0; i < specialized.Length && rule == null; i++)
                {
                    rule = specialized[i].Create(name);
                }
            }

            return rule;
        }
    }
}
