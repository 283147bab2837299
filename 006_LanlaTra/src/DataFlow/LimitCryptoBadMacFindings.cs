using LanlaTra.Sensors;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using System.Collections.Generic;

namespace LanlaTra.DataFlow {
    /// <summary>
    /// Caps weak-crypto findings at 500 unique application-and-stack keys for the whole process.
    /// The count covers all applications because the set is static.
    /// </summary>
    public class LimitCryptoBadMacFindings : IBeforeTriggerEvaluation {

        private static readonly HashSet<string> _findingHashSet = new HashSet<string>();
        private readonly SensorsInitState _sensorInitState;
        private const int MAX_BAD_HASH_ALGORITHM_COUNT = 500;

        public LimitCryptoBadMacFindings(SensorsInitState sensorInitState) {
            _sensorInitState = sensorInitState;
        }

        public bool ShouldCancelTrigger(ref DataFlowContext context) {
            // The count is read outside the lock, so a race can let a few more keys than the cap
            // in.
            if (_findingHashSet.Count >= MAX_BAD_HASH_ALGORITHM_COUNT) {
                return true;    // don't look for anything anymore, we're done
            }
            var stackTraceHashCode = StackTraceKeyCreator.GetHashCodeForCurrentStackTrace();
            if (stackTraceHashCode == 0) {  
                // note: something very bad happened while generating the hash.  Best to not execute and return - if we continue
                // on to the if statement below, we will could eventually store stack trace of 0 in the app's THashSet in a request
                // another failure mode in which its just a stack that is 0 are likely common, but unlikely (see above)
                return false;
            }
            // note: we also make a key by app so that findings that are similar based on HTTP request requirements and stacks are not eliminated for other agents
            string physicalPathAndStackTraceHash = _sensorInitState.Application.PhysicalPath + "_" + stackTraceHashCode;
            // note: HashSet is not thread safe, so adding to the shared static set is done under a lock
            bool isNewFinding;
            lock (_findingHashSet) {
                isNewFinding = _findingHashSet.Add(physicalPathAndStackTraceHash);
            }
            if (isNewFinding) // if we added a unique hashcode, we need to get the stack trace
            {
                // retrieve a cached entry for the stack trace based on the current hash code - this will be the method name the trigger is executing in
                string[] stackTrace = StackTraceCache.GetStackTraceWithCacheKey(stackTraceHashCode);
                // note: this must be assigned to the current context struct (not passed to this method). it is needed by the defaultTriggerEventCreator above
                // if we don't get the method name, generation of the trace event fails
                context.StackTrace = stackTrace;
            }
            return !isNewFinding;
        }
    }
}
