/*
 * Decides whether an NLog target's layout can emit raw log messages. It reads the target's layout
 * through reflection accessors, then walks each layout renderer down its chain of inner renderers.
 * It is satisfied as soon as one renderer reaches a message renderer before any newline-replacing
 * or replace wrapper. An unbound target or layout, a missing renderer list, or all renderers
 * wrapped yields false.
 */
using System;
using System.Collections;
using LanlaTra.Product.Assess.Dataflow.Trigger;
using JalveMex.Reflection;

namespace JalveMex.Product.Assess.Dataflow.Trigger.LogInjection
{
    public class NLogTargetObjectFilter : IEvaluatorObjectFilter
    {
        public bool IsSatisfied(object thisObject)
        {
            var target = new NLogTargetWithLayoutAccessor(thisObject);

            if (!target.IsFullyBound)
            {
                return false;
            }

            var layout = new NLogLayoutAccessor(target.Layout);

            if (!layout.IsFullyBound)
            {
                return false;
            }

            // A Renderers value that is not enumerable is treated like an empty list, so the
            // filter is not satisfied.
            if (layout.Renderers is IEnumerable renderers)
            {
                foreach (var renderer in renderers)
                {
                    if (!IsRendererSafe(renderer))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        private static bool IsRendererSafe(object renderer)
        {
            // The checks run from the outside in: for a replace wrapper whose Inner is a message
            // renderer, the loop returns true at the wrapper and never reaches the message.
            while (renderer != null)
            {
                if (IsTypeOrSubclass(renderer, "NLog.LayoutRenderers.MessageLayoutRenderer"))
                {
                    return false;
                }

                if (IsTypeOrSubclass(renderer, "NLog.LayoutRenderers.Wrappers.ReplaceNewLinesLayoutRendererWrapper") ||
                    IsTypeOrSubclass(renderer, "NLog.LayoutRenderers.Wrappers.ReplaceLayoutRendererWrapper"))
                {
                    return true;
                }
                
                var rendererAccessor = new NLogRendererAccessor(renderer);
                // Each pass unwraps one level; an accessor that cannot bind ends the walk, and
                // reaching the end without a message renderer counts as safe.
                renderer = rendererAccessor.IsFullyBound ? rendererAccessor.Inner : null;
            }

            return true;
        }

        private static bool IsTypeOrSubclass(object obj, string typeFullName)
        {
            if (obj == null)
            {
                return false;
            }

            var type = obj.GetType();

            // Walking the base-type chain by full name lets subclasses of the named NLog types
            // match without referencing those types directly.
            while (type != null)
            {
                if (string.Equals(typeFullName, type.FullName, StringComparison.Ordinal))
                {
                    return true;
                }

                type = type.BaseType;
            }

            return false;
        }
    }
}
