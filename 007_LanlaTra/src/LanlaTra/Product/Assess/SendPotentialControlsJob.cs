/*
 * Periodically asks the native profiler, through a delegate that returns a BSTR pointer, for an
 * XML list of potential security controls. The XML is parsed into PossibleSecurityControlDTM
 * records, and any that are found go out as one PossibleSecurityControlRequest queued for the team
 * server. The job runs only while both assess.enable and assess.enable_control_detection are on,
 * and that flag is recomputed on configuration changes until Dispose unsubscribes. Fetching and
 * parsing sit in one try block and reporting in another, so a failure in either is logged as a
 * warning and the run still completes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Processing;
using DalteNo.Product.Protect;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using LanlaTra.Instrumentation.Profiler;
using LanlaTra.Startup.Platform;
using Telrario.TeamServer;
using Telrario.TeamServer.Interfaces;
using Telrario.TeamServer.Requests;
using NLog;

namespace LanlaTra.Product.Assess
{
    public class SendPotentialControlsJob : IBackgroundJob
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("SendPotentialControlsJob");

        private readonly IConfiguration _config;
        private readonly ISensorsEnvironment _sensorsEnvironment;
        private readonly ITeamServerCommunication _teamServerCommunication;
        /// <summary>
        /// Recomputed by UpdateState from both settings; Process does nothing while it is false.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Lazy wrapper around the native export; Process checks both the wrapper and its Value for
        /// null.
        /// </summary>
        private readonly Lazy<GetPotentialSecurityControlsDelegate> _getPotentialSecurityControls;

        public TimeSpan Interval { get; }

        public string Name { get; } = "SendPotentialControlsJob";

        /// <summary>
        /// Runs every minute unless the interval setting gives another. No profiler export for the
        /// controls is known here, so the delegate stays null and each run logs that and returns.
        /// </summary>
        public SendPotentialControlsJob(IConfiguration config, ISensorsEnvironment sensorsEnvironment, ITeamServerCommunication teamServerCommunication)
        {
            _config = config;
            _sensorsEnvironment = sensorsEnvironment;
            _teamServerCommunication = teamServerCommunication;
            var interval = config.GetIntValue("agent.dotnet.secret.potential_controls_interval_ms");
            // A zero or negative setting falls back to one minute; for example 30000 gives 30
            // seconds. The interval is read only here and is not refreshed on configuration
            // changes.
            Interval = interval > 0 ? TimeSpan.FromMilliseconds(interval) : TimeSpan.FromMinutes(1);
            // State is computed before subscribing, so _enabled is already valid even if no change
            // event ever fires.
            UpdateState();
            _config.ConfigChanged += OnConfigChanged;
        }

        private void UpdateState()
        {
            _enabled = _config.GetBoolValue("assess.enable") && _config.GetBoolValue("assess.enable_control_detection");
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            if (e.ChangedContainsAny("assess.enable", "assess.enable_control_detection"))
            {
                UpdateState();
            }
        }

        public System.Threading.Tasks.Task Process(CancellationToken cancellationToken, BackgroundJobContext jobContext)
        {
            if (!_enabled)
            {
                return System.Threading.Tasks.Task.CompletedTask;
            }

            var newControls = new List<PossibleSecurityControlDTM>();
            try
            {
                if (_getPotentialSecurityControls == null)
                {
                    Logger.Debug("GetPotentialSecurityControls delegate is null, unable to continue");
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                // get pointer to bstr to get xml string
                IntPtr? potentialSecurityControlsPtr = _getPotentialSecurityControls.Value?.Invoke();
                // The nullable IntPtr lets one check cover both a null delegate value, which
                // yields null, and a zero pointer returned by the profiler.
                if (potentialSecurityControlsPtr == null || potentialSecurityControlsPtr == IntPtr.Zero)
                {
                    Logger.Debug("GetPotentialSecurityControls delegate received a null response from the Profiler");
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                // The BSTR is copied into a managed string first and freed right after, so once
                // the delegate returns a buffer this side owns it; reading it after FreeBSTR would
                // touch released memory.
                string potentialSecurityControlsXml = Marshal.PtrToStringBSTR(potentialSecurityControlsPtr.Value);
                Marshal.FreeBSTR(potentialSecurityControlsPtr.Value);

                Logger.Trace(()=>"GetPotentialSecurityControls XML: '" + potentialSecurityControlsXml + "'");
                
                // Whitespace-only XML is logged as a warning, while a null pointer is logged only
                // at debug level.
                if (string.IsNullOrWhiteSpace(potentialSecurityControlsXml))
                {
                    Logger.Warn("GetPotentialSecurityControls delegate received a null or empty xml string from the Profiler");
                    return System.Threading.Tasks.Task.CompletedTask;
                }

                newControls = GetPotentialSecurityControl(potentialSecurityControlsXml);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not get possible security controls data.");
                return System.Threading.Tasks.Task.CompletedTask;
            }

            try
            {
                // GetPotentialSecurityControl returns an empty list on bad XML, so in that case
                // nothing is sent; the null check only adds guarding.
                if (newControls?.Count > 0)
                {
                    IRequestServerInfo teamServerInfo = _sensorsEnvironment.ServerInfo;
                    SensorsApplicationInfo appInfo = _sensorsEnvironment.AppInfo;
                    var request = new PossibleSecurityControlRequest(teamServerInfo, appInfo, newControls);

                    Logger.Debug(()=>string.Format("Sending {0} with {1} controls", "PossibleSecurityControlRequest", newControls.Count));
                    // The request is only queued here; its delivery happens outside this method.
                    _teamServerCommunication.EnqueueRequest(request);
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Could not report possible security controls data.");
            }

            return System.Threading.Tasks.Task.CompletedTask;
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }

        /// <summary>
        /// Shape expected of the native export: it takes no arguments and returns a pointer to a
        /// BSTR holding the XML.
        /// </summary>
        public delegate IntPtr GetPotentialSecurityControlsDelegate();

        public List<PossibleSecurityControlDTM> GetPotentialSecurityControl(string xml)
        {
            try
            {
                using (var ps = new ProtectScopeHelper())
                {
                    var controls = new List<PossibleSecurityControlDTM>();

                    var myRoot = XElement.Parse(xml);
                    // Only direct children of the root named PotentialSecurityControl are read;
                    // other elements are skipped.
                    foreach (XElement psc in myRoot.Elements())
                    {
                        if (psc.Name.ToString() != "PotentialSecurityControl")
                        {
                            continue;
                        }
                        string controlType = XmlUtils.GetStringXElementValue(psc, "ControlType");
                        string methodSignature = XmlUtils.GetStringXElementValue(psc, "MethodSignature");
                        int parameterIndex = XmlUtils.GetIntXElementValue(psc, "ParameterIndex");

                        if (string.IsNullOrEmpty(methodSignature))
                        {
                            continue;
                        }
                        if (string.IsNullOrEmpty(controlType))
                        {
                            continue;
                        }
                        // Entries that lack a MethodSignature or a ControlType, or whose
                        // ParameterIndex reads as -1, are skipped.
                        if(parameterIndex == -1)
                        {
                            continue;
                        }

                        // ControlType is matched case-insensitively against the
                        // PotentialSecurityControlType names, and numeric strings also parse; a
                        // type that does not match drops the entry without logging.
                        if (Enum.TryParse(controlType, true, out PotentialSecurityControlType controlTypeEnum))
                        {
                            controls.Add(new PossibleSecurityControlDTM()
                            {
                                Signature = methodSignature,
                                ControlType = controlTypeEnum,
                                ParameterIndex = parameterIndex,
                            });
                        }
                    }

                    return controls;
                }
            }
            catch (Exception e)
            {
                // Any failure, including malformed XML, discards every control parsed so far and
                // logs the full XML.
                Logger.Warn(e, "GetPotentialSecurityControls XML was invalid: " + xml + ".");
                return new List<PossibleSecurityControlDTM>();
            }
        }
    }
}
