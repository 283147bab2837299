using System.Collections.Generic;

namespace GalveLor.ServerConfig
{
    /// <summary>
    /// This class holds the computed custom headers based on adds/removes/clears from all the web.config
    /// and applicationHost.config available
    /// </summary>
    public class CustomHeadersCollection
    {
        /// <summary>
        /// Keys are compared case-sensitively here, so the same header spelled with different
        /// casing can be stored as two entries.
        /// </summary>
        public Dictionary<string, string> EffectiveHeaders { get; set; }
        public string Xml { get; set; }
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomHeadersCollection"/> class
        /// </summary>
        public CustomHeadersCollection(string xml, CustomHeadersCollection inheritedHeaders = null)
        {
            Xml = xml;
            // Inherited entries are copied into a new dictionary, so later adds, removes and
            // clears on this collection leave the parent collection unchanged.
            EffectiveHeaders = new Dictionary<string, string>();
            if (inheritedHeaders != null)
            {
                // copy inherited headers, if applicable
                foreach (var keyValuePair in inheritedHeaders.EffectiveHeaders)
                {
                    // Add does not overwrite existing keys. Because the dictionary starts empty
                    // and the source keys are unique, this step never collides.
                    EffectiveHeaders.Add(keyValuePair.Key, keyValuePair.Value);
                }
            }
        }
    }
}
