/*
 * Wraps a native rule-evaluation library behind managed methods: each public call forwards to the
 * shared _bindings object, checks for a negative return code, and on failure reads the native
 * error text and throws AgentLibException. Init and InitWithOptions are the only calls here that
 * pass the native layer a library path, which they get from an IAgentLibSearcher. Methods that
 * receive native memory copy each struct into a managed object and release the native buffer in a
 * finally block, so it is freed whether the copy succeeds or an exception is thrown. The batch
 * methods pack their items into flatbuffer input objects and hand them to overloads that take
 * those objects.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using AgentLibFlatbuffersBatch;
using AgentLibFlatbuffersGroupedBatch;

namespace Telrario.AgentLib
{
    public partial class AgentLibModule
    {

        /// <summary>
        /// Unmanaged size of one CEvalResult, used as the stride when walking the native result
        /// array; it must match the native struct layout, or every element after the first is read
        /// from the wrong offset.
        /// </summary>
        private readonly int _evalResultSize = Marshal.SizeOf<CEvalResult>();

        /// <summary>
        /// One bindings instance serves every call, and LastErrorMessage is read from it straight
        /// after a failing call, before any other native call is made.
        /// </summary>
        private readonly Bindings _bindings = new Bindings();

        private readonly IReadOnlyList<EvalBatchResult> NO_BATCH_RESULTS = Array.Empty<EvalBatchResult>();
        private readonly EvalGroupedBatchResults NO_GROUPED_BATCH_RESULTS
            = new EvalGroupedBatchResults(Array.Empty<EvalGroupedBatchFinding>(),
                                          Array.Empty<EvalGroupedBatchTiming>());

        public AgentLibModule()
        {
        }

        public void Init(IAgentLibSearcher agentLibSearcher = null)
        {
            // A null searcher falls back to the default AgentLibSearcher, which picks a bundled
            // library by OS and architecture.
            if (agentLibSearcher == null)
            {
                agentLibSearcher = new AgentLibSearcher();
            }

            var initResult = _bindings.Init(agentLibSearcher.ResolveLibraryPath());
            // A negative code means failure; the native message and stack trace go into the
            // exception, and the text <null> is used when either is missing.
            if (initResult < 0)
            {
                var nativeError = _bindings.LastErrorMessage();
                throw new AgentLibException("Init returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
            }
        }

        public void InitWithOptions(bool enableLogging, string logDir, AgentLibLogLevel logLevel = AgentLibLogLevel.Warn, IAgentLibSearcher agentLibSearcher = null)
        {
            if (agentLibSearcher == null)
            {
                agentLibSearcher = new AgentLibSearcher();
            }

            // The level enum is sent by its name in upper case, so AgentLibLogLevel.Warn becomes
            // "WARN".
            var initResult = _bindings.InitWithOptions(enableLogging, logDir, logLevel.ToString().ToUpperInvariant(), agentLibSearcher.ResolveLibraryPath());
            if (initResult < 0)
            {
                var nativeError = _bindings.LastErrorMessage();
                throw new AgentLibException("InitWithOptions returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
            }
        }

        public void ChangeLogSettings(bool enableLogging, AgentLibLogLevel logLevel = AgentLibLogLevel.Warn)
        {
            // Only the on/off switch and the level are sent here; the log directory given to
            // InitWithOptions is not passed again.
            var logUpdateResult = _bindings.ChangeLogSettings(enableLogging, logLevel.ToString().ToUpperInvariant());
            if (logUpdateResult < 0)
            {
                var nativeError = _bindings.LastErrorMessage();
                throw new AgentLibException("ChangeLogSettings returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
            }
        }

        public IReadOnlyList<EvalResult> EvaluateInput(string input, InputType inputType, RuleTypes ruleSet, EvalOptions options)
        {
            // resultCount and results come back as out values; results points to a contiguous
            // array of CEvalResult structs that this method releases with FreeEvalResult.
            var errorCode = _bindings.EvaluateInput(input, inputType, ruleSet, options, out var resultCount, out var results);
            IReadOnlyList<EvalResult> result;
            try
            {
                // The error check sits inside the try, so the finally still frees results when the
                // native call reported a failure.
                if (errorCode < 0)
                {
                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException("EvaluateInput returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
                }
                var list = new List<EvalResult>();
                var current = results;
                // resultCount is cast to ulong for the comparison; a count of 0 leaves the list
                // empty, and only the free runs.
                for (ulong i = 0uL; i < (ulong)resultCount; i++)
                {
                    var cevalResult = Marshal.PtrToStructure<CEvalResult>(current);
                    // Advance by one struct size per element: with a size of 88 bytes, element 2
                    // starts at results + 176.
                    current = IntPtr.Add(current, _evalResultSize);
                    list.Add(new EvalResult
                    {
                        RuleType = cevalResult.RuleId,
                        InputType = cevalResult.InputType,
                        Score = cevalResult.Score,
                        MatchedIds = cevalResult.MatchedIds
                    });
                }
                result = list;
            }
            finally
            {
                // Runs on success and on every exception, including the error throw above, so
                // nothing may read from results after this point.
                _bindings.FreeEvalResult(results);
            }
            return result;
        }

        public IReadOnlyList<EvalResult> EvaluateHeaderInput(string headerName, string headerValue, RuleTypes ruleSet, EvalOptions options)
        {
            // Same flow as EvaluateInput, except that the header name and value are sent as
            // separate arguments instead of an input and its type.
            var errorCode = _bindings.EvaluateHeaderInput(headerName, headerValue, ruleSet, options, out var resultCount, out var results);
            IReadOnlyList<EvalResult> result;
            try
            {
                if (errorCode < 0)
                {
                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException("EvaluateHeaderInput returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
                }
                var list = new List<EvalResult>();
                var current = results;
                for (ulong i = 0uL; i < (ulong)resultCount; i++)
                {
                    var cevalResult = Marshal.PtrToStructure<CEvalResult>(current);
                    list.Add(new EvalResult
                    {
                        RuleType = cevalResult.RuleId,
                        InputType = cevalResult.InputType,
                        Score = cevalResult.Score,
                        MatchedIds = cevalResult.MatchedIds
                    });
                    // Advancing after the copy walks the elements in the same order as
                    // EvaluateInput, which advances before adding to the list.
                    current = IntPtr.Add(current, _evalResultSize);
                }
                result = list;
            }
            finally
            {
                _bindings.FreeEvalResult(results);
            }
            return result;
        }

        public IReadOnlyList<EvalBatchResult> EvaluateInputBatch(
            IReadOnlyList<EvaluateInputBatchItem> inputList,
            RuleTypes ruleTypes,
            EvalOptions options)
        {
            // Three parallel arrays: index i in each holds the value, key and numeric type of
            // inputList[i], so their order and lengths must stay in step.
            var inputValues = new string[inputList.Count];
            var inputKeys = new string[inputList.Count];
            var inputTypes = new ulong[inputList.Count];
            for (var i = 0; i < inputList.Count; i++)
            {
                var evaluateInputBatchItem = inputList[i];
                inputKeys[i] = evaluateInputBatchItem.Key;
                inputTypes[i] = (ulong)evaluateInputBatchItem.Type;
                inputValues[i] = evaluateInputBatchItem.Value;
            }
            // Flag enums are passed as their raw ulong bits, so several rule types or options
            // combine into one number.
            var inputs = new AgentLibFlatbuffersBatch.Inputs
            {
                input_values = inputValues,
                input_keys = inputKeys,
                input_types = inputTypes,
                eval_options = (ulong)options,
                rules = (ulong)ruleTypes
            };
            // The overload taking the flatbuffer Inputs makes the native call and decodes the
            // results.
            return EvaluateInputBatch(inputs);
        }

        public EvalGroupedBatchResults EvaluateGroupedBatch(
            IReadOnlyList<EvaluateInputBatchItem> inputList,
            RuleTypes ruleTypes,
            EvalOptions options,
            bool includeTimings = true
        )
        {
            // Groups items by input type; each group's list holds flattened key/value pairs, key
            // first.
            var map =
                new Dictionary<InputType, AgentLibFlatbuffersGroupedBatch.Inputs>();

            for (var i = 0;
                 i < inputList.Count;
                 i++)
            {
                var evaluateInputBatchItem =
                    inputList[i];
                // Example: for items (typeA, k1, v1), (typeB, k2, v2) and (typeA, k3, v3), the
                // typeA group ends as [k1, v1, k3, v3] and the typeB group as [k2, v2].
                if (!map.
                    TryGetValue(
                        evaluateInputBatchItem.Type, out
                        var inputs))
                    map.
                        Add(
                            evaluateInputBatchItem.
                                Type,
                            new
                                AgentLibFlatbuffersGroupedBatch.
                                Inputs
                                {
                                    input_type =
                                        (ulong)evaluateInputBatchItem.
                                            Type,
                                    inputs =
                                        new
                                            List<string>
                                            {
                                                evaluateInputBatchItem
                                                    .
                                                    Key,
                                                evaluateInputBatchItem
                                                    .
                                                    Value
                                            }
                                });
                else
                {
                    // Adding through inputs.inputs changes the list stored in the map, because the
                    // list is a shared reference; key then value keeps positions 2n and 2n+1
                    // belonging to one item.
                    inputs.inputs.Add(evaluateInputBatchItem.Key);
                    inputs.inputs.Add(evaluateInputBatchItem.Value);
                }
            }

            // Group order follows map.Values enumeration, and includeTimings is passed through as
            // the timing flag.
            var groupedInputs = new GroupedInputs
            {
                input_groups = map.
                    Values.
                    ToList(),
                eval_options = (ulong)options,
                rules = (ulong)ruleTypes,
                timing = includeTimings
            };
                return EvaluateGroupedBatch(groupedInputs);
        }

        /// <summary>
        /// Counts how many declared RuleTypes values are fully contained in rules, leaving out any
        /// zero value and All.
        /// </summary>
        public int CountRules(RuleTypes rules)
        {
            if (rules == 0)
            {
                return 0;
            }
            // All is answered from the precomputed count instead of the loop.
            if (rules == RuleTypes.All)
            {
                return AllRulesCount;
            }
            var count = 0;
            foreach (var ruleTypes in AllRules)
            {
                // A value counts only when all of its bits are set in rules; the != 0 test drops a
                // zero value, and the All test drops All itself. Example: for rules = A | B, with
                // A and B single-bit values, both match and the result is 2, while an unset value
                // C gives rules & C == 0 and is skipped.
                if ((rules & ruleTypes) != 0 && (rules & ruleTypes) != RuleTypes.All && (rules & ruleTypes) == ruleTypes)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Returns a new list without entries equal to "0", and a null input gives an empty array.
        /// Example: ["12", "0", "7"] becomes ["12", "7"].
        /// </summary>
        private static IReadOnlyList<string> CloneMatchedIds(IList<string> originalMatchedIds)
        {
            IReadOnlyList<string> result;
            if (originalMatchedIds == null)
            {
                result = Array.Empty<string>();
            }
            else
            {
                var list = new List<string>();
                foreach (var matchedId in originalMatchedIds)
                {
                    if (matchedId != "0")
                    {
                        list.Add(matchedId);
                    }
                }
                result = list;
            }
            return result;
        }

        public CheckSqlQueryResult CheckQueryForSqlInjection(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery)
        {
            // sinkResult is an out pointer; a zero pointer with a non-negative code means there is
            // no finding, and the method returns null.
            var errorCode = _bindings.CheckSqlInjectionQuery(inputIndex, inputLength, dbType, sqlQuery, out var sinkResult);
            CheckSqlQueryResult result;
            try
            {
                if (errorCode < 0)
                {
                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException("CheckQueryForSqlInjection returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
                }
                if (sinkResult == IntPtr.Zero)
                {
                    result = null;
                }
                else
                {
                    var ccheckQuerySinkResult = Marshal.PtrToStructure<CCheckQuerySinkResult>(sinkResult);
                    result = new CheckSqlQueryResult
                    {
                        StartIndex = ccheckQuerySinkResult.StartIndex,
                        EndIndex = ccheckQuerySinkResult.EndIndex,
                        BoundaryOverrunIndex = ccheckQuerySinkResult.BoundaryOverrunIndex,
                        InputBoundaryIndex = ccheckQuerySinkResult.InputBoundaryIndex
                    };
                }
            }
            finally
            {
                // Called even when sinkResult is zero or the error branch has thrown.
                _bindings.FreeCheckQuerySinkResult(sinkResult);
            }
            return result;
        }

        public CheckCmdTextResult CheckCmdForCmdInjection(int inputIndex, int inputLength, string cmdText)
        {
            var errorCode = _bindings.CheckCmdInjectionQuery(inputIndex, inputLength, cmdText, out var sinkResult);
            CheckCmdTextResult result;
            try
            {
                if (errorCode < 0)
                {
                    var nativeError = _bindings.LastErrorMessage();
                    throw new AgentLibException("CheckCmdForCmdInjection returned an error: " + (nativeError?.Message ?? "<null>"), nativeError?.StackTrace ?? "<null>");
                }
                if (sinkResult == IntPtr.Zero)
                {
                    result = null;
                }
                else
                {
                    // The command check returns the same native struct layout as the SQL check, so
                    // its four index fields map directly onto CheckCmdTextResult.
                    var ccheckQuerySinkResult = Marshal.PtrToStructure<CCheckQuerySinkResult>(sinkResult);
                    result = new CheckCmdTextResult
                    {
                        StartIndex = ccheckQuerySinkResult.StartIndex,
                        EndIndex = ccheckQuerySinkResult.EndIndex,
                        BoundaryOverrunIndex = ccheckQuerySinkResult.BoundaryOverrunIndex,
                        InputBoundaryIndex = ccheckQuerySinkResult.InputBoundaryIndex
                    };
                }
            }
            finally
            {
                _bindings.FreeCheckQuerySinkResult(sinkResult);
            }
            return result;
        }

        /// <summary>
        /// This method and the next two return the bindings' value unchanged, with no error-code
        /// check or native error lookup.
        /// </summary>
        public long GetIndexOfChainedCommand(string cmdText)
        {
            return this._bindings.GetIndexOfChainedCommand(cmdText);
        }

        public bool DoesCommandContainDangerousPath(string cmdText)
        {
            return this._bindings.DoesCommandContainDangerousPath(cmdText);
        }

        public bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            return this._bindings.DoesFilePathBypassSecurity(pathText, isCustomCode);
        }

        /// <summary>
        /// Every declared RuleTypes value, including All and any zero value; Cast wraps the array
        /// that Enum.GetValues returned once, at type initialisation.
        /// </summary>
        private static readonly IEnumerable<RuleTypes> AllRules = Enum.GetValues(typeof(RuleTypes)).Cast<RuleTypes>();

        /// <summary>
        /// Number of declared values other than zero and All; CountRules returns it directly for
        /// RuleTypes.All.
        /// </summary>
        private static readonly int AllRulesCount = AllRules.Count(r => (ulong) r != 0 && r != RuleTypes.All);



    }
}
