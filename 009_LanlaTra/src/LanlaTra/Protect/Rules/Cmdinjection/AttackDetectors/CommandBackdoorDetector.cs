using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Sensors;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Rasp.Rules.CmdInjection.AttackDetectors;
using LanlaTraNetFramework.Sensors;

namespace LanlaTra.Protect.Rules.Cmdinjection.AttackDetectors
{
    /// <summary>
    /// This class detects a command-backdoor hack, which is the use of the servlet request parameters to execute
    /// an operating system command if the right parameters are provided.
    /// It works by attempting to match up the command executed with a parameter that was
    /// provided to the servlet.  In other words, if the command looks like it was provided via a servlet paramater,
    /// and it was actually provided via a servlet parameter, we assume that a command backdoor is occurring.
    /// </summary>
    public class CommandBackdoorDetector : ICommandAttackDetector
    {
        /// <summary>
        /// One shared empty list is given to every match, so changing it on any result changes it
        /// for all of them.
        /// </summary>
        private static readonly List<string> filtersApplied = new List<string>(); // no filters

        /// <summary>
        /// On a match this marks the input as a confirmed, effective attack with no filters, adds
        /// BACKDOOR to the findings, and returns the first matching parameter value; otherwise it
        /// returns null and leaves the findings untouched.
        /// </summary>
        public UserInputDTM FindInjection(RequestContext request, string fullCommand, List<UserInputDTM> inputs, List<Finding> findings)
        {
            NameValuePair foundNVP = FindParameterBackdoor(request, fullCommand);
            if (foundNVP != null)
            {
                UserInputDTM inputMatch = new UserInputDTM();
                inputMatch.ConfirmedAttack = true;
                inputMatch.Effective = true;
                inputMatch.Filters = filtersApplied;
                inputMatch.Name = foundNVP.name;
                inputMatch.Value = foundNVP.value;
                inputMatch.Type = UserInputType.PARAMETER_VALUE;
                inputMatch.Time = DateTime.UtcNow;
                findings.Add(Finding.BACKDOOR);
                return inputMatch;
            }

            return null;
        }

        /// <summary>
        /// Compares each request parameter value against the entire command.
        /// </summary>
        /// <param name="request">the HTTP request</param>
        /// <param name="fullCommand">the entire command executed</param>
        /// <returns>the first name/value pair that looks like a potential backdoor</returns>
        private NameValuePair FindParameterBackdoor(RequestContext request, string fullCommand)
        {
            // An empty command, missing parameters or an empty parameter set all give no match.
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

            // All whitespace is stripped from the command and from each value, so "cmd /c dir"
            // compares as "cmd/cdir".
            var trimmedCommandCase = TrimWhitespace(fullCommand);

            foreach (var parameter in request.Parameters)
            {
                for (int i = 0; i < parameter.Value.Count; i++)
                {
                    var value = parameter.Value[i];

                    // Null values and values of two characters or fewer are skipped, so very short
                    // values cannot match on their own.
                    if (value == null)
                    {
                        continue;
                    }

                    if (value.Length <= 2)
                    {
                        continue;
                    }

                    var trimmedParameterValueCase = TrimWhitespace(value);

                    var isSame = AreSame(trimmedCommandCase, trimmedParameterValueCase);
                    var isShellCall = IsShellCall(trimmedCommandCase, trimmedParameterValueCase);

                    // A value matches when it equals the whole command ignoring case, or when the
                    // command is a shell wrapper that ends with it.
                    if (isSame || isShellCall)
                    {
                        var foundNvp = new NameValuePair(parameter.Key, value);
                        return foundNvp;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Determines whether the specified <paramref name="commandOptions"/> matches the command used in <paramref name="shellCall"/>, ignoring case.
        /// </summary>
        /// <param name="shellCall">The command actually executed by the shell.</param>
        /// <param name="commandOptions">A potential command that was submitted in a parameter.</param>
        /// <returns><c>true</c> if both are equal; <c>false</c> otherwise</returns>
        private bool AreSame(string shellCall, string commandOptions)
        {
            var result = shellCall.Equals(commandOptions, StringComparison.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Determines whether the specified <paramref name="shellCall"/> matches the shell call used in this shell call
        /// </summary>
        /// <param name="shellCall">The command actually executed by the shell.</param>
        /// <param name="parameterValue">A potential command that was submitted in a parameter.This is a subset of <paramref name="shellCall"/>.</param>
        /// <returns><c>true</c> if the shell call is of the form "/bin/sh -c &lt;fullCommand&gt;" otherwise <c>false</c></returns>
        private bool IsShellCall(string shellCall, string parameterValue)
        {
            // The prefixes are compared without whitespace because the caller has already stripped
            // it; this prefix check is case-sensitive.
            bool isLinux = shellCall.StartsWith("/bin/sh-c");
            bool isWindows = shellCall.StartsWith("cmd/c");
            if (!isLinux && !isWindows)
            {
                return false;
            }

            // The suffix check ignores case, so "/bin/sh -c LS -la" with the parameter "ls -la"
            // matches.
            if (!shellCall.EndsWith(parameterValue, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A null or empty input is returned unchanged.
        /// </summary>
        private string TrimWhitespace(string cmd)
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return cmd;
            }

            var sb = new System.Text.StringBuilder(cmd.Length);
            for (int i = 0; i < cmd.Length; i++)
            {
                char c = cmd[i];
                if (!char.IsWhiteSpace(c))
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }
    }
}
