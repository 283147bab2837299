/*
 * Extracts the app pool name from the process command line, taking the token after the first -ap
 * flag and joining further tokens when the name is quoted.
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
            var args = _environment.CommandLine.Split(' ');

            var apIndex = -1;

            for (var i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "-ap", System.StringComparison.OrdinalIgnoreCase))
                {
                    apIndex = i;
                    break;
                }
            }

            // No -ap flag gives null; an -ap that is the last token gives an empty string, because
            // the loop below never runs.
            if (apIndex < 0)
                return null;

            var isQuoted = false;
            var sbAppPoolName = new StringBuilder();
            // Tokens come from splitting on single spaces, so a quoted name is rebuilt: for -ap
            // "My Pool" -v the tokens "My and Pool" are joined until one ends in a quote, then the
            // quotes are trimmed to My Pool; an unquoted name stops after its first token.
            for (var i = apIndex + 1; i < args.Length; i++)
            {
                if (i != apIndex + 1)
                    sbAppPoolName.Append(' ');

                sbAppPoolName.Append(args[i]);

                if (args[i].StartsWith("\""))
                {
                    isQuoted = true;
                    if (!args[i].EndsWith("\""))
                        continue;
                }
                else if (!args[i].EndsWith("\"") && isQuoted)
                {
                    continue;
                }
                break;
            }

            var name = sbAppPoolName.ToString();
            return isQuoted ? name.Trim('"') : name;
        }
    }
}
