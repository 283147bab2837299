using System;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public class CspSettingValueFinder : ICspSettingValueFinder
    {
        /// <summary>
        /// Returns the text after the first occurrence of the name, skipping one separator
        /// character, up to the next ';' or the end. It returns null when the name is absent.
        /// Example: "default-src 'self'; img-src *" gives "'self'".
        /// </summary>
        public string Find(string content, string settingName)
        {
            var index = content.IndexOf(settingName, StringComparison.Ordinal);
            if (index == -1)
            {
                return null;
            }

            var valueStartIndex = index + settingName.Length + 1;
            var valueEndIndex = content.IndexOf(';', valueStartIndex);

            if (valueEndIndex != -1)
            {
                return content.Substring(valueStartIndex, valueEndIndex - valueStartIndex);
            }

            return content.Substring(valueStartIndex);
        }
    }
}
