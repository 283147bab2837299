/*
 * Assessment settings received in the feature tree, covering an enabled flag, stacktrace mode,
 * sanitizer and validator lists and sampling settings, all compared by value.
 */
using DalteNo.Utilities;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.ServerStartup {
  [DataContract]
  public class AssessFeatures {
    [DataMember(Name = "enabled")]
    public bool Enabled { get; set; }
    [DataMember(Name = "stacktraces")]
    public SaveStacktraces Stacktraces { get; set; }
    [DataMember(Name = "sanitizers")]
    public List<Sanitizer> Sanitizers { get; set; }

    [DataMember(Name = "validators")]
    public List<Validator> Validators { get; set; }

    [DataMember(Name = "sampling")]
    public SamplingSettings Sampling { get; set; }

    /// <summary>
    /// Requires the exact same runtime type, so a subclass never equals a base instance; the lists
    /// go through CollectionUtil.IsSameList, and Sampling goes through static object.Equals, which
    /// is true for two nulls, false for one, and otherwise uses SamplingSettings.Equals.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj == null || GetType() != obj.GetType()) {
        return false;
      }
      if (ReferenceEquals(this, obj)) {
        return true;
      }
      var fts = (AssessFeatures)obj;
      return Enabled == fts.Enabled
              && Stacktraces == fts.Stacktraces
              && CollectionUtil.IsSameList(Sanitizers, fts.Sanitizers)
              && CollectionUtil.IsSameList(Validators, fts.Validators)
              && Equals(Sampling, fts.Sampling);
    }

    public override int GetHashCode() {
      return base.GetHashCode();
    }
  }
}
