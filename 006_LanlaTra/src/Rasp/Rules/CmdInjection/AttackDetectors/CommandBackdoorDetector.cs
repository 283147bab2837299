/*
 * Detects a command that is, apart from whitespace, a request parameter value. All whitespace is
 * removed from the command and from each parameter value. A match is either case-insensitive
 * equality, or a command that starts with "/bin/sh-c" or "cmd/c" and ends with the parameter. The
 * first matching parameter becomes a confirmed, effective UserInputDTM, and a backdoor finding is
 * added to the caller's findings list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Sensors;

namespace LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors
{
    public class CommandBackdoorDetector : ICommandAttackDetector
    {
        /// <summary>
        /// One shared empty list is assigned as Filters to every input this detector reports.
        /// </summary>
        private static readonly List<string> EmptyStringList = new List<string>();
        
        public UserInputDTM FindInjection(RequestContext request, string fullCommand, List<UserInputDTM> inputs,
            List<Finding> findings)
        {
            var match = FindMatchingParameter(request, fullCommand);
                
            if (match == null)
            {
                return null;
            }

            UserInputDTM input = new UserInputDTM();
            input.ConfirmedAttack = true;
            input.Effective = true;
            input.Filters = EmptyStringList;
            input.Name = match.name;
            input.Value = match.value;
            input.Type = UserInputType.PARAMETER;
            input.Time = DateTime.UtcNow;
                
            findings.Add(Finding.DETECT_COMMAND_PARAMETER_BACKDOORS);
                
            return input;
        }

        private NameValuePair FindMatchingParameter(RequestContext request, string fullCommand)
        {
            if (string.IsNullOrEmpty(fullCommand))
            {
                return null;
            }
            
            if (request?.Parameters == null)
            {
                return null;
            }

            if (!request.Parameters.Any())
            {
                return null;
            }
            
            // Despite the name, sb holds the command string with its whitespace removed.
            var sb = NormalizeString(fullCommand);

            foreach (var kvp in request.Parameters)
            {
                for (int i = 0; i < kvp.Value.Count; i++)
                {
                    var parameterValue = kvp.Value[i];
                    
                    // Values of two characters or fewer are skipped, so a parameter such as "ls"
                    // never matches.
                    if (parameterValue != null && parameterValue.Length > 2)
                    {
                        var normalizedParameterValue = NormalizeString(parameterValue);
                        
                        if (IsCommandEqualToParameter(sb, normalizedParameterValue) ||
                            DoesCommandStartWithShellAndEndWithParameter(sb, normalizedParameterValue))
                        {
                            // The reported value is the raw parameter, not its normalized form.
                            return new NameValuePair(kvp.Key, parameterValue);
                        }
                    }
                }
            }

            return null;
        }

        private bool IsCommandEqualToParameter(string fullNormalizedCommand, string normalizedParameterValue)
        {
            return fullNormalizedCommand.Equals(normalizedParameterValue, StringComparison.OrdinalIgnoreCase);
        }

        private  bool DoesCommandStartWithShellAndEndWithParameter(
            string fullNormalizedCommand,
            string normalizedParameterValue)
        {
            // The prefixes are checked after whitespace is removed. For example, "cmd /c whoami"
            // becomes "cmd/cwhoami", which starts with "cmd/c" and ends with the parameter
            // "whoami", so it matches.
            if ((fullNormalizedCommand.StartsWith("/bin/sh-c") ||
                fullNormalizedCommand.StartsWith("cmd/c")) &&
                fullNormalizedCommand.EndsWith(normalizedParameterValue, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes every whitespace character. Null or empty input is returned unchanged.
        /// </summary>
        private string NormalizeString(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            StringBuilder builder = new StringBuilder(s.Length);
            
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                
                if (!char.IsWhiteSpace(c))
                {
                    builder.Append(c);
                }
            }

            return builder.ToString();
        }
    }
}
