/*
 * Associates each data reader object with the command execution context that produced it. A
 * ConditionalWeakTable is used, so an entry does not keep its reader alive and disappears once the
 * reader is collected.
 */
using LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss;
using System.Runtime.CompilerServices;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    public class DataReaderToContextMap
    {
        private readonly ConditionalWeakTable<object, CommandExecutionContext> _dataReaderToContextMap
            = new ConditionalWeakTable<object, CommandExecutionContext>();

        public void TrackReader(object dataReader, CommandExecutionContext context)
        {
            // ConditionalWeakTable.Add throws if the reader is already tracked, so each reader can
            // be registered only once.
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
