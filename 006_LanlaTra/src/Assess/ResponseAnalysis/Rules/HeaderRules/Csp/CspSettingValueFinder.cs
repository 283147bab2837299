using System;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public class CspSettingValueFinder : ICspSettingValueFinder
    {
        /// <summary>
        /// Returns the text after the first occurrence of the name as a whole directive, skipping one separator
        /// character, up to the next ';' or the end. It returns null when the name is absent.
        /// Example: "default-src 'self'; img-src *" gives "'self'".
        /// </summary>
        public string Find(string content, string settingName)
        {
            var index = IndexOfDirective(content, settingName);
            if (index == -1)
            {
                return null;
            }

            var valueStartIndex = Math.Min(index + settingName.Length + 1, content.Length);
            var valueEndIndex = content.IndexOf(';', valueStartIndex);

            if (valueEndIndex != -1)
            {
                return content.Substring(valueStartIndex, valueEndIndex - valueStartIndex);
            }

            return content.Substring(valueStartIndex);
        }

        private static int IndexOfDirective(string content, string settingName)
        {
            var index = content.IndexOf(settingName, StringComparison.Ordinal);
            while (index != -1)
            {
                var end = index + settingName.Length;
                var startOk = index == 0 || content[index - 1] == ';' || char.IsWhiteSpace(content[index - 1]);
                var endOk = end == content.Length || content[end] == ';' || char.IsWhiteSpace(content[end]);
                if (startOk && endOk)
                {
                    return index;
                }

                index = content.IndexOf(settingName, index + 1, StringComparison.Ordinal);
            }

            return -1;
        }
    }
}
