/*
 * Pairs an entry point with the argument values of one invocation, matching values to the method's
 * parameter names by position. The constructor throws unless the counts are equal, which keeps
 * every name index valid for lookups.
 */
using System;
using System.Linq;

using JalveMex.Framework.AzureFunctions;

namespace LanlaTra.Framework.AzureFunctions
{
    public class InvokedEntryPoint : IInvokedEntryPoint
    {
        public IEntryPoint EntryPoint { get; }
        public object[] FunctionParameterValues { get; }

        public InvokedEntryPoint(IEntryPoint entryPoint, object[] functionParameterValues)
        {
            if (entryPoint.MethodParameterNames.Length != functionParameterValues.Length)
            {
                throw new Exception($"The number of method parameters '{entryPoint.MethodParameterNames.Length}' does not match the number of function parameter values '{functionParameterValues.Length}'.");
            }

            EntryPoint = entryPoint;
            FunctionParameterValues = functionParameterValues;
        }

        /// <summary>
        /// Linear, case-sensitive scan returning the first match; with names ["req", "log"] and
        /// values [r, l], asking for "log" returns l, while an unknown name throws listing all
        /// names.
        /// </summary>
        public object GetParameterValue(string parameterName)
        {
            for (int i = 0; i < EntryPoint.MethodParameterNames.Length; i++)
            {
                if (EntryPoint.MethodParameterNames[i] == parameterName)
                {
                    return FunctionParameterValues[i];
                }
            }

            throw new Exception($"Parameter name '{parameterName}' does not match any parameters [{string.Join(", ", EntryPoint.MethodParameterNames.Select(i => $"'{i}'"))}] for method '{EntryPoint.Id}'.");
        }
    }
}
