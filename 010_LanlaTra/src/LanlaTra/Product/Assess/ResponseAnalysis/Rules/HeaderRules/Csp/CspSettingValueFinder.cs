namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public class CspSettingValueFinder : ICspSettingValueFinder
    {
        public string Find(string content, string settingName)
        {
            // Plain substring search takes the first occurrence, so "frame-src" also matches
            // inside "child-frame-src" or a value text.
            int startKeyIndex = content.IndexOf(settingName, System.StringComparison.Ordinal);

            // 1. value wasnt found
            if (startKeyIndex == -1)
            {
                return null;
            }

            // 2. step2: find start and end of value
            int startIndex = startKeyIndex + settingName.Length + 1;
            // The value runs up to the next ';', which is excluded.
            int endIndex = content.IndexOf(';', startIndex);

            // 3. there are cases when value is at the end of string and there is no trailing ;
            if (endIndex == -1)
            {
                return content.Substring(startIndex);
            }
            return content.Substring(startIndex, endIndex - startIndex);
        }
    }
}
