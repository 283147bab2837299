/*
 * Finds the application pool name after the first "-ap" switch on the process command line. The
 * line is split on single spaces and the token after the switch is taken. A name that starts with
 * a quote is rebuilt from tokens until one ends with a quote, and its quotes are then trimmed.
 */
using System.Text;
using DalteNo.Wrappers;

namespace LanlaTra.Tray
{
    public class ApplicationAppPoolFactory : IApplicationAppPoolFactory
    {
        private readonly IEnvironmentWrap _environment;

        public ApplicationAppPoolFactory(IEnvironmentWrap environment)
        {
            _environment = environment;
        }

        public string GetApplicationAppPoolName()
        {
            // Runs of spaces give empty tokens, so a quoted name keeps its inner spacing when
            // rejoined.
            string[] commandLineParts = _environment.CommandLine.Split(' ');
            int apIndex = -1;
            for (int i = 0; i < commandLineParts.Length; i++)
            {
                if (string.Equals(commandLineParts[i], "-ap", System.StringComparison.OrdinalIgnoreCase))
                {
                    apIndex = i;
                    break;
                }
            }
            StringBuilder stringBuilder = new StringBuilder();
            bool isQuoted = false;
            // With no "-ap", or with "-ap" as the last token, the result is an empty string.
            if (apIndex >= 0)
            {
                for (int j = apIndex + 1; j < commandLineParts.Length; j++)
                {
                    if (j != apIndex + 1)
                    {
                        stringBuilder.Append(' ');
                    }
                    stringBuilder.Append(commandLineParts[j]);
                    // Example: tokens "My and Pool" give My, then " Pool", which ends with a quote
                    // and stops the loop. The result is My Pool after trimming.
                    if (commandLineParts[j].StartsWith("\""))
                    {
                        isQuoted = true;
                        if (commandLineParts[j].EndsWith("\""))
                        {
                            break;
                        }
                        continue;
                    }
                    // An unquoted name stops after its first token. For "-ap DefaultAppPool -v"
                    // the result is DefaultAppPool.
                    if (commandLineParts[j].EndsWith("\"") || !isQuoted)
                    {
                        break;
                    }
                }
            }
            string applicationPoolName = stringBuilder.ToString();
            // An opening quote that never closes joins all remaining tokens. Trim then strips only
            // the leading quote.
            if (!isQuoted)
            {
                return applicationPoolName;
            }
            return applicationPoolName.Trim('"');
        }
    }
}
