/*
 * Prints an ASCII banner to the console showing the runtime kind, the assembly version, the UI URL
 * from api.url and a mode derived from configuration. DisplaySuccess picks the connected or
 * standalone banner from the agent.dotnet.secret.should_connect flag, and DisplayFailure prints
 * the error banner. Both print only when the process is user-interactive and
 * agent.dotnet.enable_cat is set. Console write failures are swallowed.
 */
using DalteNo.Configurations;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using System;
using System.Text;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Writes the Telrario Cat to console
    /// </summary>
    public class CatPrinter : ICatPrinter
    {
        private readonly IConfiguration _config;
        private readonly IRuntimeUtil _runtimeUtil;
        private readonly IEnvironmentWrap _environmentWrap;
        private readonly IConsoleWrap _consoleWrap;

        /// <summary>
        /// Assess comes first and is combined with Protect when both are on, while Inventory is
        /// reported only when neither is enabled. For example, assess.enable true with
        /// protect.enable false gives "Assess", and all three off gives "Disabled".
        /// </summary>
        private string Mode => _config.GetBoolValue("assess.enable")
            ? _config.GetBoolValue("protect.enable") ? "Assess & Protect" : "Assess"
            : _config.GetBoolValue("protect.enable")
                ? "Protect"
                : _config.GetBoolValue("inventory.enable")
                    ? "Inventory"
                    : "Disabled";

        private string Version => typeof(CatPrinter).Assembly.GetName().Version.ToString();

        private string Url => _config.GetStringValue("api.url");

        /// <summary>
        /// Both conditions are re-read on every call, so nothing prints when either is false,
        /// whatever the other holds.
        /// </summary>
        private bool CatEnabled =>
            _environmentWrap.UserInteractive &&
            _config.GetBoolValue("agent.dotnet.enable_cat");

        /// <summary>
        /// NetFramework is checked first, so it wins if both flags report true.
        /// </summary>
        private string DotNetType =>
            _runtimeUtil.NetFramework
                ? "Framework"
                : _runtimeUtil.NetCore
                    ? "Core"
                    : "Unknown";

        public CatPrinter(
            IConfiguration config,
            IRuntimeUtil runtimeUtil,
            IEnvironmentWrap environmentWrap,
            IConsoleWrap consoleWrap)
        {
            _config = config;
            _runtimeUtil = runtimeUtil;
            _environmentWrap = environmentWrap;
            _consoleWrap = consoleWrap;
        }

        public void DisplaySuccess()
        {
            if (!CatEnabled) return;

            //if agent is connected to libtelrario, display Telrario ASCII art. If not, the agent is
            //running in standalone mode.
            string cat = _config.GetBoolValue("agent.dotnet.secret.should_connect")
                ? GetConnectedCat()
                : GetDisconnectedCat();

            try
            {
                // Any exception from the console write is caught and ignored, so a banner failure
                // never reaches the caller.
                _consoleWrap.WriteLine(cat);
            }
            catch
            {
                // do nothing
            }
        }

        public void DisplayFailure()
        {
            if (!CatEnabled) return;

            string cat = GetGenericErrorCat();

            try
            {
                _consoleWrap.WriteLine(cat);
            }
            catch
            {
                // do nothing
            }
        }

        /// <summary>
        /// Url, Mode, DotNetType and Version are evaluated as the lines are appended, so
        /// configuration is read at display time rather than at construction.
        /// </summary>
        private string GetConnectedCat()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine("           ___                             ");
            b.AppendLine("       _.-|   |          |\\__/,|   (`\\     Telrario .NET " + DotNetType + " Agent " + Version);
            b.AppendLine("      [   |   |          |o o  |__ _) )    ");
            b.AppendLine("       `-.|___|        _.( T   )  `  /     Telrario UI: " + Url);
            b.AppendLine("        .--'-`-.     _((_ `^--' /_<  \\     Mode:        " + Mode);
            b.AppendLine("      .+|______|__.-||__)`-'(((/  (((/     ");
            return b.ToString();
        }

        private string GetDisconnectedCat()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine();
            b.AppendLine("            |\\__/,|   (`\\                 Telrario .NET " + DotNetType + " Agent " + Version);
            b.AppendLine("          _.|o o  |_   ) )                ");
            b.AppendLine("      ---(((---(((---------               Mode:         " + Mode);
            return b.ToString();
        }

        private string GetGenericErrorCat()
        {
            StringBuilder b = new StringBuilder();
            b.AppendLine();
            b.AppendLine("  Zzzz.....     |\\__/,|   (`\\   Telrario .NET " + DotNetType + " Agent " + Version);
            b.AppendLine("                |_ _  |.--.) )  ");
            b.AppendLine("                ( T   )     /   Failed to initialize.");
            b.AppendLine("               (((^_(((/(((_>   ");
            b.AppendLine("                                Please check the logs for errors.");
            return b.ToString();
        }
    }
}
