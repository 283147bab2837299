/*
 * Returns the types of an assembly even when some of them fail to load. A
 * ReflectionTypeLoadException is caught and logged at debug level, and the types that did load are
 * returned. The log text is passed to the logger as a lambda, so the message is built lazily
 * rather than before the call.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Utilities
{
    public static class AssemblyExtensions
    {
        /// <summary>
        /// Returns all loadable types in the scoped assembly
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
                Logging.GlobalLogger.Debug(() => BuildLogMessage(assembly, ex));
                // Types holds a null for each type that failed, so those nulls are dropped; [A,
                // null, B] gives [A, B]. A null Types array gives an empty array rather than null.
                return ex.Types?.Where(x => x != null).ToArray() ?? Array.Empty<Type>();
            }
        }

        private static string BuildLogMessage(Assembly assembly, ReflectionTypeLoadException ex)
        {
            var assemblyName = GetAssemblyName(assembly);

            var builder = new StringBuilder(1024)
                .Append("An exception of type ").Append(ex.GetType().Name)
                .Append(" was thrown when attempting to get types from the ").Append(assemblyName).Append(" assembly.");

            // because ReflectionTypeLoadException.Types is nullable
            if (ex.Types != null && ex.Types.Any())
            {
                // The count covers every slot, so [A, null, B] is reported as 1 of the total 3
                // types.
                var nullCount = ex.Types.Count(x => x == null);
                builder.Append(" It appears that ").Append(nullCount)
                    .Append(" of the total ").Append(ex.Types.Length).Append(" types could not be retrieved.");
            }
            else
            {
                builder.Append(" No types could be retrieved.");
            }

            // because ReflectionTypeLoadException.LoaderExceptions is nullable
            if (ex.LoaderExceptions != null && ex.LoaderExceptions.Any())
            {
                builder.Append(" ").Append(nameof(ReflectionTypeLoadException.LoaderExceptions))
                    .Append(" contains the following exception(s):");

                foreach (var exception in ex.LoaderExceptions)
                {
                    // Each loader exception starts on its own line and is written as its ToString
                    // text.
                    builder.AppendLine().Append(exception);
                }
            }
            return builder.ToString();
        }

        private static string GetAssemblyName(Assembly assembly)
        {
            try
            {
                // Some assemblies throw NotImplementedException from FullName, and then the log
                // names the assembly "unknown".
                return assembly.FullName;
            }
            catch (NotImplementedException)
            {
                // go with Unknown if assembly is dynamic
            }

            return "unknown";
        }

    }
}
