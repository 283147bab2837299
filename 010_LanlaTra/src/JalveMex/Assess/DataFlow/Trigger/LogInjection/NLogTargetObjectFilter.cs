/*
 * Decides whether an NLog target writes log messages without newline or text replacement.
 * IsSatisfied reads the target's Layout and that layout's renderers through reflection accessors
 * and returns true as soon as one renderer is found unsafe; any binding failure returns false.
 * IsRendererSafe walks a renderer down its chain of inner renderers, and IsTypeOrSubclass matches
 * types by full name along the base type chain.
 */
using System;
using System.Collections;
using LanlaTra.Product.Assess.DataFlow.Trigger;
using JalveMex.Reflection;

namespace JalveMex.Assess.DataFlow.Trigger.LogInjection
{
    public class NLogTargetObjectFilter : IEvaluatorObjectFilter
    {
        public bool IsSatisfied(object thisObject)
        {
            var targetAccessor = new NLogTargetWithLayoutAccessor(thisObject);
            // If the target or its layout cannot be bound, the filter is not satisfied.
            if (!targetAccessor.IsFullyBound)
            {
                return false;
            }

            var layoutAccessor = new NLogLayoutAccessor(targetAccessor.Layout);
            if (!layoutAccessor.IsFullyBound)
            {
                return false;
            }

            // Check if all layout renderers are safe. Unsafe ones are any "message" layouts not wrapped in 
            // ${replace-newlines} or ${replace} renderers.
            if (layoutAccessor.Renderers is IEnumerable renderers)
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
            // Checks start at the outermost renderer; a replace-newlines wrapper around a message
            // renderer returns true at the wrapper, while a message renderer below wrappers the
            // accessor can bind returns false.
            while (renderer != null)
            {
                if (IsTypeOrSubclass(renderer, "NLog.LayoutRenderers.MessageLayoutRenderer"))
                {
                    return false;
                }

                if (IsTypeOrSubclass(renderer, "NLog.LayoutRenderers.Wrappers.ReplaceNewLinesLayoutRendererWrapper")
                    || IsTypeOrSubclass(renderer, "NLog.LayoutRenderers.Wrappers.ReplaceLayoutRendererWrapper"))
                {
                    return true;
                }

                var replaceAccessor = new NLogRendererAccessor(renderer);

                // A renderer with no bindable Inner ends the walk and counts as safe.
                if (!replaceAccessor.IsFullyBound)
                {
                    break;
                }
                
                renderer = replaceAccessor.Inner;
            }

            return true;
        }

        private static bool IsTypeOrSubclass(object obj, string typeFullName)
        {
            if (obj == null)
            {
                return false;
            }
            
            Type type = obj.GetType();

            // Walking the base types lets subclasses of the named type match too, compared by
            // exact ordinal full name.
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
