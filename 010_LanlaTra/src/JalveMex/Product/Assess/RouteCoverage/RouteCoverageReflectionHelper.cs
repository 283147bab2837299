/*
 * Locates by reflection the internal MVC and Razor Pages invoker types, their private fields read
 * by route-coverage observers, and the HTTP methods in an action's constraints. Type lookups catch
 * and log any exception and return null, and each field getter passes that null on, so callers
 * must cope with a missing type or field. Nothing is cached: each call repeats the lookup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Routing;
using DalteNo.Logs;
using DalteNo.Utilities;
using System.Linq;
using JalveMex.Reflection;
using NLog;
using LanlaTra.Product.Assess.RouteCoverage;
namespace JalveMex.Product.Assess.RouteCoverage
{
    
    public class RouteCoverageReflectionHelper
    {
        private const string ControllerActionInvokerName = "Microsoft.AspNetCore.Mvc.Infrastructure.ControllerActionInvoker";
        private const string PageActionInvokerName = "Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure.PageActionInvoker";

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(RouteCoverageReflectionHelper));

        public static FieldInfo? GetControllerActionInvokerControllerContextField()
        {
            var controllerActionInvokerType = GetControllerActionInvokerType();

            // The field is private, so NonPublic and Instance flags are required; if the name does
            // not exist the result is null, which leaves the MVC observer disabled.
            return controllerActionInvokerType?.GetField("_controllerContext", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        public static Type? GetControllerActionInvokerType()
        {
            try
            {
                // Assembly.GetType with only a name returns null rather than throwing when the
                // type is absent; the catch handles other failures such as load errors.
                return typeof(Microsoft.AspNetCore.Mvc.ControllerContext).Assembly.GetType(ControllerActionInvokerName);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Unable to get type Microsoft.AspNetCore.Mvc.Infrastructure.ControllerActionInvoker for RouteCoverage.");
            }

            return null;
        }

        public static FieldInfo? GetPageActionInvokerHandlerField()
        {
            var pageActionInvokerType = GetPageActionInvokerType();

            return pageActionInvokerType?.GetField("_handler", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public static FieldInfo? GetPageActionInvokerPageField()
        {
            var pageActionInvokerType = GetPageActionInvokerType();

            return pageActionInvokerType?.GetField("_page", BindingFlags.NonPublic | BindingFlags.Instance);
        }

        public static Type? GetPageActionInvokerType()
        {
            try
            {
                return typeof(Microsoft.AspNetCore.Mvc.RazorPages.PageContext).Assembly.GetType(PageActionInvokerName);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Unable to get type Microsoft.AspNetCore.Mvc.RazorPages.Infrastructure.PageActionInvoker for RouteCoverage.");
            }
            
            return null;
        }

        /// <summary>
        /// Null comes back both for a null list and for a list with no HttpMethodActionConstraint,
        /// so callers cannot tell those apart; only the first such constraint is read.
        /// </summary>
        public static IEnumerable<string>? GetHttpMethodActionConstraintHttpMethods(IList<IActionConstraintMetadata> constraints)
        {
            if (constraints == null)
            {
                return null;
            }

            var httpMethodActionConstraint = constraints.OfType<HttpMethodActionConstraint>().FirstOrDefault();

            if (httpMethodActionConstraint == null)
            {
                return null;
            }

            return httpMethodActionConstraint.HttpMethods;
        }
    }
}
