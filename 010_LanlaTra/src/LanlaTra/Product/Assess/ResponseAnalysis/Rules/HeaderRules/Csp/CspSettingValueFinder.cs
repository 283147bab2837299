namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public class CspSettingValueFinder : ICspSettingValueFinder
    {
        public string Find(string content, string settingName)
        {
            // Only a whole directive name counts, not one inside another name or a value text.
            int startKeyIndex = IndexOfDirective(content, settingName);

            // 1. value wasnt found
            if (startKeyIndex == -1)
            {
                return null;
            }

            // 2. step2: find start and end of value
            int startIndex = System.Math.Min(startKeyIndex + settingName.Length + 1, content.Length);
            // The value runs up to the next ';', which is excluded.
            int endIndex = content.IndexOf(';', startIndex);

            // 3. there are cases when value is at the end of string and there is no trailing ;
            if (endIndex == -1)
            {
                return content.Substring(startIndex);
            }
            return content.Substring(startIndex, endIndex - startIndex);
        }

        private static int IndexOfDirective(string content, string settingName)
        {
            int index = content.IndexOf(settingName, System.StringComparison.Ordinal);
            while (index != -1)
            {
                int end = index + settingName.Length;
                bool startOk = index == 0 || content[index - 1] == ';' || char.IsWhiteSpace(content[index - 1]);
                bool endOk = end == content.Length || content[end] == ';' || char.IsWhiteSpace(content[end]);
                if (startOk && endOk)
                {
                    return index;
                }

                index = content.IndexOf(settingName, index + 1, System.StringComparison.Ordinal);
            }

            return -1;
        }
    }
}
