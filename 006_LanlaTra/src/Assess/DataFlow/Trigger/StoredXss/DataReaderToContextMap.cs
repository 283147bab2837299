using System.Runtime.CompilerServices;

namespace LanlaTra.Assess.DataFlow.Trigger.StoredXss
{
    /// <summary>
    /// Associates DataReader instances with the current analysis context via a
    /// weak hash table. Weak referenced items do not acount for object lifetime,
    /// i.e. they're available 'as long as the key object lives'. This is necessary because
    /// we have no usual packaging of these events in .NET - .ExecuteReader sets up
    /// the analysis context, and the DataReader continues to have events triggered on it
    /// beyond that point, and multiple DataReader events can trigger without a new
    /// SQL command being called, so necessary context is tracked here.
    /// </summary>
    public class DataReaderToContextMap
    {
        /// <summary>
        /// Tracks the key-value pair of <see cref="dataReader"/>:<see cref="context"/>
        /// </summary>
        public void TrackReader(object dataReader, CommandExecutionContext context)
        {
            // The weak table's Add throws if this reader object is already tracked, so each reader
            // may be tracked only once. The entry goes away when the reader is collected, so
            // tracking does not keep readers alive.
            _dataReaderToContextMap.Add(dataReader, context);
        }

        /// <summary>
        /// Gets a value indicationg if the <see cref="dataReader"/> is already
        /// tracked - if we've already observed the ExecuteReader event.
        /// </summary>
        public bool IsTracked(object dataReader)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out _);
        }
    					    
        /// <summary>
        /// Attempts to get the context of the <see cref="dataReader"/>, this context
        /// was created during the ExecuteReader event.
        /// </summary>
        public bool TryGetReaderContext(object dataReader, out CommandExecutionContext context)
        {
            return _dataReaderToContextMap.TryGetValue(dataReader, out context);
        }

        /// <summary>
        /// Keys are matched by reference identity, not by Equals, and a null reader key throws.
        /// </summary>
        private readonly ConditionalWeakTable<object, CommandExecutionContext> _dataReaderToContextMap = new ConditionalWeakTable<object, CommandExecutionContext>();
    }
}
