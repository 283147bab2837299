using System;

namespace LanlaTra.Model.Sampling
{
    /// <summary>
    /// The sample entries of the requests seen so far, by request hash.
    /// </summary>
    public interface IRequestSamplingCache
    {
        RequestSampleEntry GetOrAdd(uint key, Func<uint, RequestSampleEntry> valueFactory);

        RequestSampleEntry AddOrUpdate(uint key, RequestSampleEntry addValue, Func<uint, RequestSampleEntry, RequestSampleEntry> updateValueFactory);

        bool TryGetValue(uint key, out RequestSampleEntry value);

        void CleanupStaleEntries();
    }
}
