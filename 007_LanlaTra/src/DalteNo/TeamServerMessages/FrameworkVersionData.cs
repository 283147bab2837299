/*
 * Pairs a framework Version with an optional service pack label and renders them as one display
 * string.
 */
using System;
using Microsoft.Win32;

namespace DalteNo.TeamServerMessages
{
    public class FrameworkVersionData
    {
        public Version Version { get; set; }
        public string ServicePack { get; set; }

        public FrameworkVersionData(Version v, string sp)
        {
            this.Version = v;
            this.ServicePack = sp;
        }

        public override string ToString()
        {
            // A null or empty service pack prints the version alone, e.g. 4.8; with service pack
            // "1" it prints 4.8 SP1.
            return string.IsNullOrEmpty(this.ServicePack) ? $"{this.Version.ToString()}" : $"{this.Version.ToString()} SP{this.ServicePack}"; ;
        }
    }
}
