using System.Collections.Generic;

namespace DalteNo.Configurations.Internals.Translators
{
    public class SystemConfigurationConfigTranslator : ITranslator
    {
        public Models.KeyDialect Dialect => Models.KeyDialect.SystemConfiguration;

        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // There is only one spelling, the key with a "telrario." prefix; renamed keys get no
            // second candidate here.
            yield return "telrario." + originalKey;
        }
    }
}
