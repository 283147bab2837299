/*
 * Counts how often one request signature has been seen since Created; the first sighting already
 * counts as one.
 */
using System;

namespace LanlaTra.Model.Sampling
{
    public class RequestSampleEntry
    {
        public RequestSampleEntry(DateTime createdDate)
        {
            Created = createdDate;
            CurrentCount = 1;
        }

        public DateTime Created { get; set; }

        public int CurrentCount { get; set; }
    }
}
