using System;
using System.Collections;
using JalveMex.Reflection;
using LanlaTra.Product.Assess.DataFlow.Trigger;

namespace JalveMex.Product.Assess.DataFlow.Trigger.LogInjection
{
    /// <summary>
    /// Object filter that makes NLog target triggers count only when some layout renderer can emit
    /// the raw message.
    /// </summary>
    public class NLogTargetObjectFilter: IEvaluatorObjectFilter
    {
        // only check the object if one of its layout renderers is not safe against log injection
        public bool IsSatisfied(object thisObject)
        {
            // A target or layout that cannot be bound, or renderers that are not enumerable,
            // yields false, so the trigger is skipped.
            var target = new NLogTargetWithLayoutAccessor(thisObject);
            if (target.IsFullyBound)
            {
                var layout = new NLogLayoutAccessor(target.Layout);
                if (layout.IsFullyBound)
                {
                    var renderers = layout.Renderers as IEnumerable;
                    if (renderers != null)
                    {
                        foreach (var renderer in renderers)
                        {
                            if (!IsRendererSafe(renderer))
                            {
                                // One unsafe renderer is enough for the target to count.
                                return true;
                            }
                        }
                    }
                }
            }
            
            return false;
        }

        private static bool IsRendererSafe(object renderer)
        {
            // Walks the wrapper chain from outer to inner, so a wrapper above the message renderer
            // decides the outcome.
            while (renderer != null)
            {
                // the raw message is not safe
                if (IsTypeOrSubclass(renderer, 
                        "NLog.LayoutRenderers.MessageLayoutRenderer"))
                {
                    // The raw message reached with no sanitizing wrapper above it is unsafe.
                    return false;
                }
                
                // wrappers that make what they wrap safe
                if (IsTypeOrSubclass(renderer, 
                        "NLog.LayoutRenderers.Wrappers.ReplaceNewLinesLayoutRendererWrapper") ||
                    IsTypeOrSubclass(renderer, 
                        "NLog.LayoutRenderers.Wrappers.ReplaceLayoutRendererWrapper"))
                {
                    // A newline or replace wrapper anywhere above the message makes the whole
                    // chain count as safe, whatever is inside it.
                    return true;
                }
                
                // layout renderers that wrap another (like NLog.LayoutRenderers.Wrappers.TrimWhiteSpaceLayoutRendererWrapper)
                var accessor = new NLogRendererAccessor(renderer);
                // A renderer that is not a wrapper ends the walk.
                renderer = accessor.IsFullyBound ? accessor.Inner : null;
            }
            
            // A chain that never reaches the message renderer counts as safe.
            return true;
        }

        // check whether an object is a subtype of the given type.
        // only works if the base classes are in the same assembly
        private static bool IsTypeOrSubclass(object obj, string typeFullName)
        {
            if (obj == null)
            {
                return false;
            }
            // Matching is by full type name along the base type chain, so no NLog type needs to be
            // loaded here. Interfaces are not checked.
            var type = obj.GetType();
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
