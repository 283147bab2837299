/*
 * Holds a framework version and an optional service pack, formatted for display.
 */
namespace DalteNo.TeamServerMessages
{
    public class FrameworkVersionData
    {
        public System.Version Version { get; set; }
        public string ServicePack { get; set; }

        public FrameworkVersionData(System.Version v, string sp)
        {
            Version = v;
            ServicePack = sp;
        }

        /// <summary>
        /// Adds the service pack only when it is non-empty; e.g. version 4.0.30319 with "1" gives
        /// "4.0.30319 SP1". A null Version throws.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(ServicePack))
                return $"{Version.ToString()} SP{ServicePack}";
            else
                return $"{Version.ToString()}";
        }
    }
}
