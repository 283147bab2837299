using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Telemetry.Data.Getters;

namespace DalteNo.Telemetry
{
    /// <summary>
    /// Default tags are those of every registered tag generator, built once and cached; the
    /// machine id is read once from the machine id getter and cached.
    /// </summary>
    public class TelemetryDefaultTagContainer : ITelemetryDefaultTagContainer
    {
        private readonly MachineIdGetter _machineIdGetter;
        private readonly IEnumerable<ITelemetryDefaultTagGenerator> _tagGenerators;
        private IReadOnlyDictionary<string, string> _tagsCache;
        private string _machineIdCache;

        public TelemetryDefaultTagContainer(MachineIdGetter machineIdGetter,
            IEnumerable<ITelemetryDefaultTagGenerator> tagGenerators)
        {
            _machineIdGetter = machineIdGetter;
            _tagGenerators = tagGenerators;
        }

        public bool AreTagsCached => _tagsCache != null;

        public bool IsMachineIdCached => _machineIdCache != null;

        public async Task<IReadOnlyDictionary<string, string>> GetDefaultTags(CancellationToken cancellationToken = default)
        {
            if (_tagsCache != null)
            {
                return _tagsCache;
            }

            var tags = new Dictionary<string, string>();
            foreach (var generator in _tagGenerators)
            {
                foreach (var tag in await generator.CreateTags(cancellationToken))
                {
                    tags[tag.Key] = tag.Value;
                }
            }

            return _tagsCache = tags;
        }

        public async Task<string> GetMachineId(CancellationToken cancellationToken = default)
        {
            return _machineIdCache ?? (_machineIdCache = await _machineIdGetter.GetMachineIdAsync(cancellationToken));
        }

        public void Dispose()
        {
        }
    }
}
