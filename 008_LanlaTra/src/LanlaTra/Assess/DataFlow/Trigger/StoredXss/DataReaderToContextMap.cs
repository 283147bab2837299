using System.Runtime.CompilerServices;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Simply a cache to map open dataReaders to their Command context. 
    /// </summary>
    public class DataReaderToContextMap
    {
        private readonly ConditionalWeakTable<object, CommandExecutionContext> _dataReaderToContextMap = new ConditionalWeakTable<object, CommandExecutionContext>();

        public void TrackReader(object dataReader, CommandExecutionContext context)
        {
            _dataReaderToContextMap.Add(dataReader, context);
        }
        
        public bool IsTracked(object dataReader)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out _);
        }

        /// <summary>
        /// Attempts to find the context for a given data reader.
        /// Returns whether the operation was successful or not.
        /// </summary>
        /// <param name="dataReader">The data reader object</param>
        /// <param name="context">The context to be set if an entry was found</param>
        public bool TryGetReaderContext(object dataReader, out CommandExecutionContext context)
        {
            bool readerFound = _dataReaderToContextMap.TryGetValue(dataReader, out context);
            return readerFound;
        }
    }
}
