/*
 * Sampling parameters of baseline, window, frequency and response frequency, plus an enabled flag,
 * compared field by field.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup {
  [DataContract]
  public class SamplingSettings {
    [DataMember(Name = "enabled")]
    public bool Enabled { get; set; }

    [DataMember(Name = "baseline")]
    public int Baseline { get; set; }

    [DataMember(Name = "window")]
    public int Window { get; set; }

    [DataMember(Name = "frequency")]
    public int Frequency { get; set; }

    [DataMember(Name = "responseFrequency")]
    public int ResponseFrequency { get; set; }

    /// <summary>
    /// All five fields must match, ResponseFrequency included: settings with window 180 differ from
    /// ones with window 181, and a copy that sets ResponseFrequency is unequal to the sampling from
    /// GetDefaultSettings, which leaves it 0.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == null || GetType() != obj.GetType()) {
        return false;
      }
      if (ReferenceEquals(this, obj)) {
        return true;
      }
      var fts = (SamplingSettings)obj;
      return Enabled == fts.Enabled
              && Window == fts.Window
              && Frequency == fts.Frequency
              && Baseline == fts.Baseline
              && ResponseFrequency == fts.ResponseFrequency;
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
