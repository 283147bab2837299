/*
 * Answers team server requests locally from canned data, with no network call. Requests come in
 * through either SendRequest overload or SendRequestAndWaitForResponse, which logs a zero-time
 * metric and then calls GetFakeResponse. GetFakeResponse picks a reply by the request's runtime
 * type and fills a TeamServerResponse, putting the settings in ResponseBody as JSON and in
 * TsObject as the object itself. EnqueueRequest only logs and Dispose only sets a flag. The flag
 * is the only field and no other member reads it, so calls share no state and need no particular
 * order.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DalteNo;
using DalteNo.TeamServer;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using Telrario.TeamServer.Requests;
using Telrario.TeamServer;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ServerStartup;
using DalteNo.Serialization;

namespace Telrario.TeamServer4
{
    /// <summary>
    /// Implements the team server communication contract with synchronous, in-process replies.
    /// Every request type gets an answer, and a type that matches no case gets a successful 200
    /// reply with an empty body.
    /// </summary>
    public class FakeTeamServerClient : ITeamServerCommunication, IDisposable
    {

        #region Constructors and Destructors

        /// <summary>
        /// Set once by Dispose(bool). No other member reads it, so calls made after disposal still
        /// answer exactly as before.
        /// </summary>
        private bool disposed = false;

        public void EnqueueRequest(TeamServerBaseRequest request)
        {
            // Only logs the request's runtime type and service path. The request is neither stored
            // nor sent, so nothing later produces a response for it.
            DalteNo.Logs.Logging.LogDebug(() => $"Enqueing request of type {request.GetType()} to:{request.ServicePath}");
        }

        // this is a very simple fake api for the purpose of isolating
        // the complexities of team server from testing
        public TeamServerResponse GetFakeResponse(TeamServerBaseRequest teamServerRequest)
        {
            // Default reply for every request: Success, HTTP 200 and an empty body, with TsObject
            // left unset. Each case below overwrites only the fields it needs, so anything a case
            // does not touch keeps these values.
            var response = new TeamServerResponse
                               {
                                   Status = ResponseStatus.Success,
                                   ResponseCode = System.Net.HttpStatusCode.OK,
                                   ResponseBody = string.Empty,
                               };

            // Cases are tested top to bottom against the runtime type, so a request class derived
            // from an earlier case's type would take that earlier branch. A type that matches no
            // case falls through and gets the default reply.
            switch (teamServerRequest)
            {
                case ServerRequest _:
                    // Server settings start from the defaults and gain one sanitizer and two
                    // validators. Each one is identified only by a full method-signature string in
                    // its Api field, giving the return type, the declaring type and method, and
                    // the parameter types.
                    var serverFeatureConfig = ServerFeatureConfig.GetDefaultSettings();

                    // add some things to config
                    serverFeatureConfig.Features.Assess.Sanitizers.Add(
                        new Sanitizer { Api = "System.String CorePolicy.controls.FabrikamUtil.SanitizerFromTeamServer(System.String*)" });
                    serverFeatureConfig.Features.Assess.Validators.Add(
                        new Validator { Api = "System.Boolean CorePolicy.controls.FabrikamUtil.ValidatorFromTeamServer(System.String*)" });
                    serverFeatureConfig.Features.Assess.Validators.Add(
                        new Validator { Api = "System.String DotnetCoreShared.Utils.SafeUriValidator.Validate(System.String*,System.String*,System.String*)" });

                    // The same object goes out twice, as serialized JSON in ResponseBody and as
                    // the live object in TsObject, so a reader of either form sees the same
                    // settings.
                    response.ResponseBody = JsonUtil.SerializeObject(serverFeatureConfig);
                    response.TsObject = serverFeatureConfig;
                    break;
                case ServerActivityRequest _:
                    // 304 Not Modified. Status stays Success, the body stays empty and TsObject
                    // stays unset, so the reply carries no settings.
                    response.ResponseCode = System.Net.HttpStatusCode.NotModified;
                    break;
                case AppCreateRequest _:
                    {
                        // These one-element mode arrays and the exclusionPattern list are shared
                        // by reference across several exclusions below. Changing one instance
                        // changes every exclusion that uses it; for example, adding an entry to
                        // exclusionPattern would widen all five defend input exclusions at once.
                        var defend = new[] { "defend" };
                        var assess = new[] { "assess" };
                        // Both patterns end in '.*', so each covers every path under its folder.
                        // They serve as the URL list for the five defend input exclusions.
                        var exclusionPattern = new List<string> {
                            "/CorePolicy_v4_x64_IPM/rasp/sqli/excluded/.*",
                            "/CoreDotnet4_v4_x64_IPM/rasp/sqli/excluded/.*",
                        };

                        // Holds the full application settings: assess disabled rules, protect
                        // rules and virtual patches, data masking, and code, input and URL
                        // exclusions. DisabledRules starts empty and only the app-name check
                        // further down adds to it.
                        var appCreateResponse = new AppCreateResponse
                        {
                            Success = true,
                            Settings = new AppCreationSettings
                            {
                                Assess = new AppAssessSettings
                                {
                                    DisabledRules = new List<string>()
                                },
                                Protect = new AppProtectSettings
                                {
                                    ProtectionRules = new List<ProtectionRule>()
                                    {
                                        new ProtectionRule()
                                        {
                                            // All 17 rules use BLOCKING mode, and BlockAtEntry is
                                            // true only for sql-injection and unsafe-file-upload.
                                            // Id is the field that tells rules apart, because Name
                                            // repeats for the two path-traversal entries and is
                                            // empty for the four sql-injection-semantic entries.
                                            Id = "sql-injection",
                                            Name = "Sql Injection",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = true
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "reflected-xss",
                                            Name = "XSS",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "cmd-injection",
                                            Name = "Command Injection",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "cmd-injection-semantic-chained-commands",
                                            Name = "Command Injection Chained Commands",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "cmd-injection-semantic-dangerous-paths",
                                            Name = "Command Injection Dangerous Paths",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "cmd-injection-command-backdoors",
                                            Name = "Command Injection Command Backdoors",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "path-traversal",
                                            Name = "Path Traversal",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "path-traversal-semantic-file-security-bypass",
                                            Name = "Path Traversal",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "xxe",
                                            Name = "XML External Entity",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "method-tampering",
                                            Name = "Method Tampering",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "untrusted-deserialization",
                                            Name = "Untrusted Deserialization",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "unsafe-file-upload",
                                            Name = "Unsafe File Upload",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = true
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "csrf",
                                            Name = "CSRF",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "sql-injection-semantic-chaining",
                                            Name = "",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "sql-injection-semantic-dangerous-functions",
                                            Name = "",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "sql-injection-semantic-suspicious-unions",
                                            Name = "",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        },
                                        new ProtectionRule()
                                        {
                                            Id = "sql-injection-semantic-tautologies",
                                            Name = "",
                                            Mode = ProtectionMode.BLOCKING,
                                            BlockAtEntry = false
                                        }
                                    },
                                    VirtualPatches = new List<VirtualPatch>
                                    {
                                        new VirtualPatch
                                        {
                                            // Each patch has one condition, kept in the list that
                                            // matches its Input type (Urls, Headers or
                                            // Parameters), and each patch sets only that one list.
                                            Name = "Blocked Url for integration test",
                                            Uuid = "blockedUrl",
                                            Urls = new List<VirtualPatchCondition>
                                            {
                                                new VirtualPatchCondition
                                                {
                                                    // CONTAINS matches on a substring. A URL such as
                                                    // '/app/rasp/virtualPatch/TestPage.aspx?x=1' holds
                                                    // this path and so meets the condition.
                                                    Input = ConditionInputType.URL,
                                                    Evaluation = EvaluationType.CONTAINS,
                                                    Value = "/rasp/virtualPatch/TestPage.aspx"
                                                }
                                            }
                                        },
                                        new VirtualPatch
                                        {
                                            Name = "Blocked Header for integration test",
                                            Uuid = "blockedHeader",
                                            Headers = new List<VirtualPatchCondition>
                                            {
                                                new VirtualPatchCondition
                                                {
                                                    // The '.*' value matches any string, so a header
                                                    // named BlockedHeader meets the condition whatever
                                                    // its value.
                                                    Input = ConditionInputType.HEADER,
                                                    Evaluation = EvaluationType.MATCHES,
                                                    Name = "BlockedHeader",
                                                    Value = ".*"
                                                }
                                            }
                                        },
                                        new VirtualPatch
                                        {
                                            Name = "Blocked parameter for integration test",
                                            Uuid = "blockedParameter",
                                            Parameters = new List<VirtualPatchCondition>
                                            {
                                                new VirtualPatchCondition
                                                {
                                                    // EQUALS compares the whole value, so blocked=true
                                                    // meets the condition and blocked=false does not.
                                                    Input = ConditionInputType.PARAMETER,
                                                    Evaluation = EvaluationType.EQUALS,
                                                    Name = "blocked",
                                                    Value = "true"
                                                }
                                            }
                                        }
                                    }
                                },
                                DataMaskingSettings = new DataMaskingSettings
                                {
                                    ShouldMaskHttpBody = true,
                                    Rules = new List<DataMaskingRule>
                                    {
                                        new DataMaskingRule
                                        {
                                            // Each rule groups keywords under a category name, and
                                            // ShouldMaskHttpBody turns on body masking. The
                                            // 'testing' rule's keyword 'input' is also the
                                            // InputName used by several input exclusions below.
                                            Name = "address",
                                            Keywords = new List<string> { "addr", "address", "city", "cityname", "country" }
                                        },
                                        new DataMaskingRule
                                        {
                                            Name = "authentication",
                                            Keywords = new List<string> { "apitoken", "token", "apikey" }
                                        },
                                        new DataMaskingRule
                                        {
                                            Name = "credentials",
                                            Keywords = new List<string> { "password", "passwd", "username", "secret" }
                                        },
                                        new DataMaskingRule
                                        {
                                            Name = "testing",
                                            Keywords = new List<string> { "input" }
                                        }
                                    }
                                },
                                Exclusions = new AppExclusionSettings {
                                    CodeExclusions = new List<CodeExclusion>{
                                        new CodeExclusion {
                                            // Denylist entries name stack frames; a Modes array
                                            // of defend or assess limits each exclusion to one
                                            // feature.
                                            Name = "Protect Code Exclusion",
                                            Modes = defend,
                                            Denylist = new[] { "QsUpdateCodeExclusion.SafeStackFrame" }
                                        },
                                        new CodeExclusion {
                                            Name = "Assess Code Exclusion",
                                            Modes = assess,
                                            Denylist = new[] { "CorePolicy.exclusions.code.CodeExclusionStringCopy" }
                                        }
                                    },
                                    InputExclusions = new List<InputExclusion>{
                                        new InputExclusion {
                                            // The five defend exclusions cover parameter, header,
                                            // cookie, querystring and body, all on the shared
                                            // exclusionPattern URLs. Rules is left unset for
                                            // parameter and body, set to an empty array for
                                            // querystring, and lists specific rule Ids for header
                                            // and cookie. The querystring and body entries give no
                                            // InputName. The five assess exclusions repeat the
                                            // same input types against one '/exclusions/input/'
                                            // pattern and use their own input names.
                                            Name = "Protect Input Parameter",
                                            Modes = defend,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = exclusionPattern,
                                            InputName = "input",
                                            InputType = ExclusionInputType.PARAMETER
                                        },
                                        new InputExclusion {
                                            Name = "Protect Header Parameter",
                                            Modes = defend,
                                            Rules = new[] { "reflected-xss" },
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = exclusionPattern,
                                            InputName = "input",
                                            InputType = ExclusionInputType.HEADER
                                        },
                                        new InputExclusion {
                                            Name = "Protect Cookie Parameter",
                                            Modes = defend,
                                            Rules = new[] { "reflected-xss", "sql-injection", "path-traversal" },
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = exclusionPattern,
                                            InputName = "input",
                                            InputType = ExclusionInputType.COOKIE
                                        },
                                        new InputExclusion {
                                            Name = "Protect Querystring Parameter",
                                            Modes = defend,
                                            Rules = new string[0],
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = exclusionPattern,
                                            InputType = ExclusionInputType.QUERYSTRING
                                        },
                                        new InputExclusion {
                                            Name = "Protect Body Parameter",
                                            Modes = defend,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = exclusionPattern,
                                            InputType = ExclusionInputType.BODY
                                        },
                                        new InputExclusion {
                                            Name = "Assess Input Parameter",
                                            Modes = assess,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_.*/exclusions/input/.*"
                                            },
                                            InputName = "input",
                                            InputType = ExclusionInputType.PARAMETER
                                        },
                                        new InputExclusion {
                                            Name = "Assess Header Parameter",
                                            Modes = assess,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_.*/exclusions/input/.*"
                                            },
                                            InputName = "Referer",
                                            InputType = ExclusionInputType.HEADER
                                        },
                                        new InputExclusion {
                                            Name = "Assess Cookie Parameter",
                                            Modes = assess,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_.*/exclusions/input/.*"
                                            },
                                            InputName = "cookieName",
                                            InputType = ExclusionInputType.COOKIE
                                        },
                                        new InputExclusion {
                                            Name = "Assess Querystring Parameter",
                                            Modes = assess,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_.*/exclusions/input/.*"
                                            },
                                            InputType = ExclusionInputType.QUERYSTRING
                                        },
                                        new InputExclusion {
                                            Name = "Assess Body Parameter",
                                            Modes = assess,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_.*/exclusions/input/.*"
                                            },
                                            InputType = ExclusionInputType.BODY
                                        },
                                    },
                                    UrlExclusions = new List<UrlExclusion> {
                                        new UrlExclusion {
                                            // There is one URL exclusion per mode. The defend
                                            // entry names one fixed folder, while the '.*' in the
                                            // assess entry's path lets it cover every folder that
                                            // starts with the same prefix.
                                            Name = "Safe Rasp Folder",
                                            Modes = defend,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_v4_x64_IPM/rasp/excludedUrl/.*"
                                            }
                                        },
                                        new UrlExclusion {
                                            Name = "Safe Assess Folder",
                                            Modes = assess,
                                            MatchStrategy = UrlMatchingStrategy.ONLY,
                                            Urls = new List<string> {
                                                "/CorePolicy_.*/exclusions/url/.*"
                                            }
                                        }
                                    }
                                }
                            }
                        };

                        // Update the disabled rules set.
                        var request = (AppCreateRequest)teamServerRequest;

                        // Application and AppName must be non-null here, because both are
                        // dereferenced directly. String.Contains is ordinal and case-sensitive,
                        // and the AuthzTest check comes first. For example, an app named
                        // 'AuthzTestScreenerWeb' gets the three disabled rules but no reaction,
                        // and 'authztest' matches neither branch.
                        if(request.Application.AppName.Contains("AuthzTest"))
                        {
                            // These Ids go into the DisabledRules list that was created empty
                            // above. Any other app name leaves that list empty.
                            appCreateResponse.Settings.Assess.DisabledRules.Add("reflected-xss");
                            appCreateResponse.Settings.Assess.DisabledRules.Add("trace-enabled");
                            appCreateResponse.Settings.Assess.DisabledRules.Add("clickjacking-control-missing");
                        }
                        else if (request.Application.AppName.Contains("ScreenerWeb"))
                        {
                            // Only names containing ScreenerWeb get a reaction. For every other
                            // name, Reactions keeps whatever AppCreateResponse starts it with.
                            appCreateResponse.Reactions = new List<Reaction>()
                            {
                                new Reaction()
                                {
                                    // Level, Message and Operation are all fixed, so every
                                    // ScreenerWeb app gets the same single ERROR-level DISABLE
                                    // reaction.
                                    Level = TeamServerLogLevel.ERROR,
                                    Message = "FAKE ERROR!",
                                    Operation = Operation.DISABLE
                                }
                            };
                        }

                        // Serialization runs after the name-based changes, so the JSON body
                        // includes any disabled rules or reaction added above, matching the object
                        // stored in TsObject.
                        response.ResponseBody = JsonUtil.SerializeObject(appCreateResponse);
                        response.TsObject = appCreateResponse;
                        break;
                    }
                case AppActivityRequest _:
                    // 204 No Content: the request is acknowledged, and the empty default body is
                    // kept.
                    response.ResponseCode = System.Net.HttpStatusCode.NoContent;
                    break;
                case VersionRequest _:
                    // Answered the same way as ServerActivityRequest, with 304 and no body or
                    // TsObject.
                    response.ResponseCode = System.Net.HttpStatusCode.NotModified;
                    break;
            }

            // Each call builds and returns a new TeamServerResponse. For app creation it also
            // builds a new settings graph, so changing one reply does not affect later ones.
            return response;
        }

        /// <summary>
        /// Both SendRequest overloads go through this synchronous path. The metric it logs records
        /// a time of "0", since no network round trip happens.
        /// </summary>
        public TeamServerResponse SendRequestAndWaitForResponse(TeamServerBaseRequest teamServerRequest)
        {
            // The null-conditionals turn a missing Application or AppName into an empty string for
            // the metric. The request itself must still be non-null, because GetType is called on
            // it on the next line.
            var appName = teamServerRequest?.Application?.AppName;
            if (appName == null)
            {
                appName = "";
            }
            // The metric is logged before the reply is built, so it is recorded even when building
            // the reply throws, for example on an AppCreateRequest with a null AppName.
            MetricsUtil.LogMetric("TeamServerMessage", teamServerRequest.GetType().Name, appName, "time", "0");
            return GetFakeResponse(teamServerRequest);
        }
        
        /// <summary>
        /// The reply is built synchronously on the calling thread before the await starts.
        /// Task.FromResult gives an already completed task, so the await returns at once and no
        /// work moves to another thread.
        /// </summary>
        public async Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest)
        {
            return await Task.FromResult(SendRequestAndWaitForResponse(teamServerRequest));
        }

        /// <summary>
        /// The cancellation token is not passed on. The reply is built synchronously, so the
        /// returned task is already complete when it reaches the caller.
        /// </summary>
        public Task<TeamServerResponse> SendRequest(TeamServerBaseRequest teamServerRequest, System.Threading.CancellationToken connectionCancellationToken)
        {
            return SendRequest(teamServerRequest);
        }

        /// <summary>
        /// Only the first call marks the instance disposed. Later calls change nothing, and the
        /// disposing argument is not read, because there are no resources to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Follows the standard dispose pattern: suppressing finalization means a finalizer
            // added in a derived class would not run after an explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
