/*
 * Pairs a System.Version with a service-pack string and formats them as text. It also defines a
 * plain holder for three sampling integers.
 */
using System;

namespace DalteNo.TeamServerMessages
{
    public class FrameworkVersionData
    {
        public Version Version { get; set; }
        public string ServicePack { get; set; }
        
         public FrameworkVersionData(Version v, string sp)
        {
            Version = v;
            ServicePack = sp;
        }

        /// <summary>
        /// The " SP" suffix is only added when ServicePack is non-empty. Example: version 4.0 with
        /// ServicePack "2" gives "4.0 SP2", and with null gives "4.0". Version must be non-null.
        /// </summary>
        public override string ToString()
        {
            if (!String.IsNullOrEmpty(ServicePack))
            {
                return Version.ToString() + " SP" + ServicePack;
            }
            return Version.ToString();
        }
    }

    /// <summary>
    /// Plain settable holder for baseline, frequency and window integers; it has no serialization
    /// attributes.
    /// </summary>
    public class SamplingConfigCustomProperty
    {
        public int BaseLine  { get; set; }
        public int Frequency { get; set; }
        public int Window    { get; set; }
    }
}
