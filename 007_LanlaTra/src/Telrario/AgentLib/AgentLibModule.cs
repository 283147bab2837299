/*
 * Wraps a native evaluation library behind managed methods that all go through one Bindings
 * instance. Each call checks the native status code, and a negative value makes it read the
 * library's last error and throw AgentLibException. Calls that hand back native buffers copy them
 * into managed objects and free the buffer in a finally block, so the native memory is released
 * whether conversion returns or throws. Init or InitWithOptions passes a library path chosen by an
 * IAgentLibSearcher into the bindings. The batch methods flatten their items into flatbuffer input
 * shapes and pass those to overloads that take them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

// ReSharper disable InconsistentNaming

namespace Telrario.AgentLib
{
    public partial class AgentLibModule
    {
        /// <summary>
        /// Unmanaged byte size of one CEvalResult, used as the stride when walking the contiguous
        /// native result array.
        /// </summary>
        private readonly int _evalResultSize = Marshal.SizeOf(typeof(CEvalResult));
        /// <summary>
        /// Every declared RuleTypes member, including the Empty and All members; CountRules filters
        /// those two out itself.
        /// </summary>
        private static readonly IEnumerable<RuleTypes> AllRules = Enum.GetValues(typeof(RuleTypes)).Cast<RuleTypes>();

        /// <summary>
        /// Number of real rules that RuleTypes.All stands for, computed once so CountRules can
        /// answer All without looping.
        /// </summary>
        private static readonly int AllRulesCount =
            AllRules.Count(r => r != RuleTypes.Empty && r != RuleTypes.All);

        private readonly Bindings _bindings = new Bindings();
        /// <summary>
        /// Preallocated empty results that can be handed out without allocating a new list each
        /// time.
        /// </summary>
        private readonly IReadOnlyList<EvalBatchResult> NO_BATCH_RESULTS = Array.Empty<EvalBatchResult>();

        private readonly EvalGroupedBatchResults NO_GROUPED_BATCH_RESULTS =
            new EvalGroupedBatchResults(
                Array.Empty<EvalGroupedBatchFinding>(),
                Array.Empty<EvalGroupedBatchTiming>()
            );

#region Init

        /// <summary>
        /// When no searcher is given, the default AgentLibSearcher picks the platform-specific
        /// native library path.
        /// </summary>
        public void Init(IAgentLibSearcher agentLibSearcher = null)
        {
            agentLibSearcher = agentLibSearcher ?? new AgentLibSearcher();
            if (_bindings.Init(agentLibSearcher.ResolveLibraryPath()) < 0)
            {
#region Get Native Error

                // The native side only reports failure through its status code, so the details
                // come from a separate last-error call; a null error still yields a message, built
                // from the "<null>" fallbacks.
                var nativeError = _bindings.LastErrorMessage();
                throw new AgentLibException(
                    "Init returned an error: " + (nativeError?.Message ?? "<null>"),
                    nativeError?.StackTrace ?? "<null>");

#endregion
            }
        }

        public void InitWithOptions(
            bool enableLogging, string logDir, AgentLibLogLevel logLevel = AgentLibLogLevel.Warn,
            IAgentLibSearcher agentLibSearcher = null)
        {
            agentLibSearcher = agentLibSearcher ?? new AgentLibSearcher();
            // The log level travels as its upper-cased enum name, so AgentLibLogLevel.Warn is sent
            // as "WARN".
            if (_bindings.InitWithOptions(
                    enableLogging, logDir,
                    logLevel.ToString().ToUpperInvariant(),
                    agentLibSearcher.ResolveLibraryPath()) < 0)
            {
#region Get Native Error

                var nativeError = _bindings.LastErrorMessage();
                throw new AgentLibException(
                    "InitWithOptions returned an error: " + (nativeError?.Message ?? "<null>"),
                    nativeError?.StackTrace ?? "<null>");

#endregion
            }
        }

        public void ChangeLogSettings(bool enableLogging, AgentLibLogLevel logLevel = AgentLibLogLevel.Warn)
        {
            // Uses the same upper-cased level naming as InitWithOptions, but changes logging
            // without passing a library path.
            if (_bindings.ChangeLogSettings(enableLogging, logLevel.ToString().ToUpperInvariant()) < 0)
            {
#region Get Native Error

                var nativeError = _bindings.LastErrorMessage();
                throw new AgentLibException(
                    "ChangeLogSettings returned an error: " + (nativeError?.Message ?? "<null>"),
                    nativeError?.StackTrace ?? "<null>");

#endregion
            }
        }

#endregion

#region EvaluateInput

        public IReadOnlyList<EvalResult> EvaluateInput(
            string input, InputType inputType, RuleTypes ruleSet, EvalOptions options
        )
        {
            // The native call returns a status code plus, through out parameters, an element count
            // and a pointer to an array of CEvalResult structs.
            var evalResult = _bindings.EvaluateInput(input, inputType, ruleSet, options,
                out var resultSize, out var returnedStructPtr);
            // The finally block frees the native array on every exit path, including the throw for
            // a negative status.
            try
            {
                if (evalResult < 0)
                {
#region Get Native Error

                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException(
                        "EvaluateInput returned an error: " + (nativeError?.Message ?? "<null>"),
                        nativeError?.StackTrace ?? "<null>");

#endregion
                }

#region Convert Results

                var findings = new List<EvalResult>();
                var currentPtr = returnedStructPtr;
                // resultSize is converted to ulong so the counter can cover the full native size
                // range; a count of zero gives an empty list.
                for (ulong i = 0; i < resultSize.ToUInt64(); i++)
                {
                    // Each struct is copied out of native memory before the pointer moves on, so
                    // the managed EvalResult does not depend on the buffer freed below.
                    var currentStructure = Marshal.PtrToStructure<CEvalResult>(currentPtr);

                    findings.Add(new EvalResult
                    {
                        RuleType = currentStructure.RuleId,
                        InputType = currentStructure.InputType,
                        Score = currentStructure.Score,
                        MatchedIds = currentStructure.MatchedIds
                    });

                    // Advances by the marshalled struct size; with three results the structs are
                    // read at offsets 0, 1×size and 2×size.
                    currentPtr = IntPtr.Add(currentPtr, _evalResultSize);
                }

#endregion

                return findings;
            }
            finally
            {
                _bindings.FreeEvalResult(returnedStructPtr);
            }
        }

        public IReadOnlyList<EvalResult> EvaluateHeaderInput(
            string headerName, string headerValue, RuleTypes ruleSet, EvalOptions options
        )
        {
            // Same flow as EvaluateInput, but the header name and value are passed separately
            // instead of an input type.
            var evalResult = _bindings.EvaluateHeaderInput(headerName, headerValue, ruleSet,
                options,
                out var resultSize, out var returnedStructPtr);
            try
            {
                if (evalResult < 0)
                {
#region Get Native Error

                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException(
                        "EvaluateHeaderInput returned an error: " + (nativeError?.Message ?? "<null>"),
                        nativeError?.StackTrace ?? "<null>");

#endregion
                }

#region Convert Results

                var findings = new List<EvalResult>();
                var currentPtr = returnedStructPtr;
                for (ulong i = 0; i < resultSize.ToUInt64(); i++)
                {
                    var currentStructure = Marshal.PtrToStructure<CEvalResult>(currentPtr);

                    findings.Add(new EvalResult
                    {
                        RuleType = currentStructure.RuleId,
                        InputType = currentStructure.InputType,
                        Score = currentStructure.Score,
                        MatchedIds = currentStructure.MatchedIds
                    });

                    currentPtr = IntPtr.Add(currentPtr, _evalResultSize);
                }

#endregion

                return findings;
            }
            finally
            {
                // Runs after the results are copied, so the returned list stays valid once the
                // native array is released.
                _bindings.FreeEvalResult(returnedStructPtr);
            }
        }

#endregion

#region EvaluateInputBatch

        /// <summary>
        /// Splits the items into three parallel arrays where index i in keys, types and values
        /// describes the same input.
        /// </summary>
        public IReadOnlyList<EvalBatchResult> EvaluateInputBatch(
            IReadOnlyList<EvaluateInputBatchItem> inputList, RuleTypes ruleTypes, EvalOptions options)
        {
            IList<string> keys = new string[inputList.Count];
            IList<ulong> types = new ulong[inputList.Count];

            var values = new string[inputList.Count];

            for (var i = 0; i < inputList.Count; i++)
            {
                var input = inputList[i];
                // Enum values cross the flatbuffer boundary as raw ulong bit patterns, as do the
                // options and rule flags below.
                types[i] = (ulong)input.Type;
                keys[i] = input.Key;
                values[i] = input.Value;
            }

            var inputs = new AgentLibFlatbuffersBatch.Inputs
            {
                input_values = values,
                input_keys = keys,
                input_types = types,
                eval_options = (ulong)options,
                rules = (ulong)ruleTypes
            };

            // Hands the assembled Inputs to the EvaluateInputBatch overload that takes the
            // flatbuffer shape.
            return EvaluateInputBatch(inputs);
        }

#endregion

#region EvaluateInputGroupedBatch

        /// <summary>
        /// Groups items by InputType so each type is sent once with its keys and values flattened
        /// into one list.
        /// </summary>
        public EvalGroupedBatchResults EvaluateGroupedBatch(
            IReadOnlyList<EvaluateInputBatchItem> inputList, RuleTypes ruleTypes, EvalOptions options,
            bool includeTimings = true)
        {
            var groupedInputs = new Dictionary<InputType, AgentLibFlatbuffersGroupedBatch.Inputs>();

            for (var i = 0; i < inputList.Count; i++)
            {
                var input = inputList[i];
                // fbInput is only meaningful when the lookup succeeds; on a miss a new group is
                // created, seeded with the first pair.
                var grouped = groupedInputs.TryGetValue(input.Type, out var fbInput);
                if (!grouped)
                {
                    groupedInputs.Add(input.Type, new AgentLibFlatbuffersGroupedBatch.Inputs
                    {
                        input_type = (ulong)input.Type,
                        inputs = new List<string> { input.Key, input.Value }
                    });
                }
                else
                {
                    // The group's list is held by reference, so appending through fbInput updates
                    // the stored group; for items (Header,"a","1"), (Query,"q","x"),
                    // (Header,"b","2") the Header list becomes ["a","1","b","2"].
                    fbInput.inputs.Add(input.Key);
                    fbInput.inputs.Add(input.Value);
                }
            }

            var inputs = new AgentLibFlatbuffersGroupedBatch.GroupedInputs
            {
                input_groups = groupedInputs.Values.ToList(),
                eval_options = (ulong)options,
                rules = (ulong)ruleTypes,
                timing = includeTimings
            };

            return EvaluateGroupedBatch(inputs);
        }

#endregion

#region CountRules

        /// <summary>
        /// Counts the RuleTypes members whose bits all lie inside rules, skipping the Empty and All
        /// members.
        /// </summary>
        public int CountRules(RuleTypes rules)
        {
            if (rules == RuleTypes.Empty)
                return 0;

            if (rules == RuleTypes.All)
                return AllRulesCount;

            var count = 0;
            foreach (var rule in AllRules)
            {
                // Skips members sharing no bits with rules; this also removes Empty, whose
                // intersection with any value is Empty.
                if ((rules & rule) == RuleTypes.Empty)
                    continue;

                // Skips members only partly covered, so a multi-bit member counts only when all
                // its bits are set in rules.
                if ((rules & rule) != rule)
                {
                    continue;
                }

                // Skips the All member, which can only pass the previous check when rules covers
                // every bit of All.
                if ((rules & rule) == RuleTypes.All)
                    continue;

                count++;
            }

            return count;
        }

#endregion

        /// <summary>
        /// Copies a matched-id list into a new list, turning null into an empty array and leaving
        /// out entries equal to "0".
        /// </summary>
        private static IReadOnlyList<string> CloneMatchedIds(IList<string> originalMatchedIds)
        {
            if (originalMatchedIds == null)
                return Array.Empty<string>();

            var clonedMatchedIds = new List<string>();
            foreach (var originalMatchedId in originalMatchedIds)
            {
                if (originalMatchedId == "0")
                    continue;

                clonedMatchedIds.Add(originalMatchedId);
            }

            return clonedMatchedIds;
        }

#region Create Inputs For Trusted Boundary Evaluations

        public CheckSqlQueryResult CheckQueryForSqlInjection(
            int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery
        )
        {
            // The inputIndex and inputLength locate the user input inside sqlQuery for the native
            // check.
            var checkResult = _bindings.CheckSqlInjectionQuery(inputIndex, inputLength, dbType, sqlQuery,
                out var queryResultPointer);
            try
            {
                if (checkResult < 0)
                {
#region Get Native Error

                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException(
                        "CheckQueryForSqlInjection returned an error: " + (nativeError?.Message ?? "<null>"),
                        nativeError?.StackTrace ?? "<null>");

#endregion
                }

                // A zero pointer with a non-negative status yields null instead of a result
                // object.
                if (queryResultPointer == IntPtr.Zero)
                {
                    return null;
                }

                var nativeResult = Marshal.PtrToStructure<CCheckQuerySinkResult>(queryResultPointer);
                return new CheckSqlQueryResult
                {
                    StartIndex = nativeResult.StartIndex,
                    EndIndex = nativeResult.EndIndex,
                    BoundaryOverrunIndex = nativeResult.BoundaryOverrunIndex,
                    InputBoundaryIndex = nativeResult.InputBoundaryIndex
                };
            }
            finally
            {
                // Also runs after the throw and after the null return, so every path ends with
                // this free call.
                _bindings.FreeCheckQuerySinkResult(queryResultPointer);
            }
        }

        public CheckCmdTextResult CheckCmdForCmdInjection(
            int inputIndex, int inputLength, string cmdText
        )
        {
            // Same flow as the SQL check, reusing the CCheckQuerySinkResult layout and its free
            // function for command text.
            var checkResult = _bindings.CheckCmdInjectionQuery(inputIndex, inputLength, cmdText,
                out var queryResultPointer);
            try
            {
                if (checkResult < 0)
                {
#region Get Native Error

                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException(
                        "CheckCmdForCmdInjection returned an error: " + (nativeError?.Message ?? "<null>"),
                        nativeError?.StackTrace ?? "<null>");

#endregion
                }

                if (queryResultPointer == IntPtr.Zero)
                {
                    return null;
                }

                var nativeResult = Marshal.PtrToStructure<CCheckQuerySinkResult>(queryResultPointer);
                return new CheckCmdTextResult
                {
                    StartIndex = nativeResult.StartIndex,
                    EndIndex = nativeResult.EndIndex,
                    BoundaryOverrunIndex = nativeResult.BoundaryOverrunIndex,
                    InputBoundaryIndex = nativeResult.InputBoundaryIndex
                };
            }
            finally
            {
                _bindings.FreeCheckQuerySinkResult(queryResultPointer);
            }
        }

        /// <summary>
        /// Returns the native index unchanged, with no status check or exception.
        /// </summary>
        public long GetIndexOfChainedCommand(string cmdText)
        {
            var index = _bindings.GetIndexOfChainedCommand(cmdText);
            return index;
        }

        /// <summary>
        /// Returns the native answer directly; no error lookup happens here.
        /// </summary>
        public bool DoesCommandContainDangerousPath(string cmdText)
        {
            var doesContain = _bindings.DoesCommandContainDangerousPath(cmdText);
            return doesContain;
        }

        /// <summary>
        /// isCustomCode is forwarded unchanged to the native path check.
        /// </summary>
        public bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            return _bindings.DoesFilePathBypassSecurity(pathText, isCustomCode);
        }

#endregion
    }
}
