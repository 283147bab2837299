using LanlaTra.Model.Utilities;
using System;

namespace LanlaTra.Model.Sampling
{
    /// <summary>
    /// A sample entry for the request sample
    /// </summary>
    public class RequestSampleEntry
    {
        /// <summary>
        /// Create new <see cref="RequestSampleEntry"/> based on a given <see cref="DateTime"/>
        /// </summary>
        /// <param name="createdDate"></param>
        public RequestSampleEntry(DateTime createdDate)
        {
            Created = createdDate;
            CurrentCount = 1;
        }

        DateTime _created;

        /// <summary>
        /// The date and time this <see cref="RequestSampleEntry"/> was created
        /// </summary>
        public DateTime Created { get => _created; set => _created = value; }

        int _currentCount;

        /// <summary>
        /// The current count of all accumulated sampled requests
        /// </summary>
        public int CurrentCount { get => _currentCount; set => _currentCount = value; }
    }
}
