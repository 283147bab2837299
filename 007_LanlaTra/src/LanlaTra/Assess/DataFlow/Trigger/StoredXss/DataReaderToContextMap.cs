/*
 * Associates data reader objects with the command execution context that produced them.
 * ConditionalWeakTable does not keep readers alive, and an entry disappears once its reader is
 * collected.
 */
using System.Runtime.CompilerServices;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public class DataReaderToContextMap
    {
        private readonly ConditionalWeakTable<object, CommandExecutionContext> _dataReaderToContextMap = new ConditionalWeakTable<object, CommandExecutionContext>();

        public void TrackReader(object dataReader, CommandExecutionContext context)
        {
            // ConditionalWeakTable.Add throws if this reader is already tracked.
            _dataReaderToContextMap.Add(dataReader, context);
        }

        public bool IsTracked(object dataReader)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out _);
        }

        public bool TryGetReaderContext(object dataReader, out CommandExecutionContext context)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out context);
        }
    }
}
