/*
 * Holds shared values for the cross-site scripting checks: a compiled regex for quoted strings
 * joined by +, with optional spaces and block comments around the plus, and a list of common
 * JavaScript function names.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.Utilities;
using LanlaTra.Plugins.Rasp.RequestLifecycleListeners;

namespace LanlaTra.Sensors.Rasp.Rules.Xss
{
    public static class XssConstants
    {
        /// <summary>
        /// Look for subsequent strings separated only by +
        ///    will match both 'x' + 'y' and 'x'+'y'
        /// </summary>
        public static Regex ConcatPattern = new Regex("('|\")(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)\\+(?:\\s*)(?:\\/\\*.*\\*\\/)?(?:\\s*)('|\")", RegexOptions.Compiled);

        /// <summary>
        /// The list is public, static and mutable, so any change made through it is seen by every
        /// caller.
        /// </summary>
        public static List<String> CommonFunctions = new List<string>
        {
           "alert",
           "confirm",
           "prompt",
           "eval",
           "substring",
           "setImmediate",
           "setTimeout",
           "setInterval",
           "showmodaldialog",
           "Browser.msgBox"
        };
    }
}
