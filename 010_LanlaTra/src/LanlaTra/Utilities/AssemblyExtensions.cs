/*
 * Returns the types of an assembly that could be loaded. When some fail, it falls back to the
 * partial list carried by ReflectionTypeLoadException and logs a debug message describing the
 * failure. BuildLogMessage builds that message from the exception's Types and LoaderExceptions. It
 * names the assembly through GetAssemblyName, so a runtime without Assembly.FullName still
 * produces text.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Extension methods for Assembly type
    /// </summary>
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Gets loadable types in an assembly, ignoring any unloadable types, and any null types.
        /// </summary>
        /// <param name="assembly"></param>
        /// <returns></returns>
        public static Type[] GetLoadableTypes(this Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // The message is passed as a lambda, so NLog builds the text only if debug logging
                // is enabled for this logger.
                Logger.Debug(() => BuildLogMessage(assembly, ex));
                var types = ex.Types;
                // ex.Types holds null for each type that failed to load, and those entries are
                // dropped. If the array itself is null, an empty array is returned instead of
                // null.
                return types?.Where(x => x != null)?.ToArray() ?? Type.EmptyTypes;
            }
        }

        private static string BuildLogMessage(Assembly assembly, ReflectionTypeLoadException ex)
        {
            var message = new StringBuilder(1024);
            var assmeblyName = GetAssemblyName(assembly);
            message
                .Append("An exception of type ")
                .Append(ex.GetType().Name)
                .Append(" was thrown when attempting to get types from the ")
                .Append(assmeblyName)
                .Append(" assembly.");

            // True when Types is null or empty, because comparing with true treats a null from the
            // conditional access the same as false.
            if (ex.Types?.Any() != true)
            {
                message.Append(" No types could be retrieved.");
            }
            else
            {
                // For example, 3 nulls among 10 entries produces "It appears that 3 of the total
                // 10 types could not be retrieved."
                var nullCount = ex.Types.Count(x => x == null);
                message
                    .Append(" It appears that ")
                    .Append(nullCount)
                    .Append(" of the total ")
                    .Append(ex.Types.Length)
                    .Append(" types could not be retrieved.");
            }

            if (ex.LoaderExceptions?.Any() != true)
            {
                return message.ToString();
            }

            message.Append(" ")
                .Append(nameof(ex.LoaderExceptions))
                .Append(" contains the following exception(s):");

            var exceptions = ex.LoaderExceptions;
            for (int i = 0; i < exceptions.Length; i++)
            {
                // Each loader exception goes on its own line, written with its default string
                // form.
                message.AppendLine().Append(exceptions[i]);
            }

            return message.ToString();
        }

        private static string GetAssemblyName(Assembly assembly)
        {
            try
            {
                return assembly.FullName;
            }
            catch (NotImplementedException)
            {
                // some runtimes do not implement Assembly.FullName
                return "unknown";
            }
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AssemblyExtensions));
    }
}
