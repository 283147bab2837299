/*
 * Marks a cookie's value as a tainted source and names that source after the cookie. On first use,
 * the public instance Name property of the rule's this-object is looked up by reflection and
 * cached in static fields shared by every instance. A string value is then turned into an event by
 * SourceEventBuilder. The cookie's name replaces the rule's source name on that event before
 * AssessContextInserter records it. If no Name property is found, no source is created and the
 * lookup is retried on each later call.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using System.Reflection;

namespace LanlaTra.Assess.DataFlow.Source.Creation.Strategies
{
    public class CookieValueSourceStrategy : ISourceStrategy
    {
        /// <summary>
        /// nameProperty is written before staticInit is set. Because staticInit is volatile, a
        /// thread that sees it true also sees the cached property.
        /// </summary>
        private static PropertyInfo nameProperty;
        private static readonly object nameLock = new object();
        private static volatile bool staticInit;

        private readonly SourceEventBuilder eventBuilder;
        private readonly AssessContextInserter assessContextInserter;

        public CookieValueSourceStrategy(SourceEventBuilder eventBuilder,
                                         AssessContextInserter assessContextInserter)
        {
            this.eventBuilder = eventBuilder;
            this.assessContextInserter = assessContextInserter;
        }

        public void Execute(SourceRule rule, ref DataFlowContext context, object target)
        {
            // This must run before the staticInit check below, because that check only passes once
            // a Name property has been found.
            CacheNameProperty(context.ThisObject);

            if (!staticInit)
                return;

            if (!(target is string cookieValue))
                return;

            var sourceEvent = eventBuilder.BuildForStringTarget(rule, cookieValue, ref context);
            if (sourceEvent == null)
                return;

            // The input source name is taken from the cookie's Name property.
            sourceEvent.InputOriginSourceName = nameProperty.GetValue(context.ThisObject, null) as string;

            // The trace is keyed by the cookie's value string, the same object later code would
            // look up in TraceMap.
            assessContextInserter.AddSource(cookieValue, sourceEvent);
        }

        /// <summary>
        /// Cache <see langword="HttpCookie"/>'s <see langword="Name"/> property to avoid having to try to find its value at runtime.
        /// </summary>
        private static void CacheNameProperty(object cookie)
        {
            if (staticInit)
                return;

            lock (nameLock)
            {
                // Second check inside the lock, so only one thread performs the reflection lookup
                // when several arrive together.
                if (staticInit)
                    return;

                var nameProp = cookie.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                if (nameProp != null)
                {
                    nameProperty = nameProp;
                    staticInit = true;
                }
            }
        }
    }
}
