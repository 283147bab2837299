/*
 * Maps unified keys to environment variable names of the legacy Azure app service dialect through
 * one fixed table. Each key yields at most one name, upper-cased on the way out, and keys missing
 * from the table yield nothing. The lookup is by exact key, with no fallback through the
 * changed-key map.
 */
using System.Collections.Generic;
using Dialect = DalteNo.Configurations.Models.KeyDialect;

namespace DalteNo.Configurations.Translators
{
    public class LegacyAzureEnvironmentTranslator : ITranslator
    {
        /// <summary>
        /// Keyed by unified key with the default string comparer, so the key's case must match
        /// exactly. Most names carry a TELRARIO_ prefix in mixed case, but the container entry is
        /// already upper-case and has no prefix, unlike EnvironmentalTranslator, which would
        /// produce TELRARIO__AGENT__DOTNET__CONTAINER for the same key. Adding a key that is
        /// already present would make the static initializer throw when the class is first used.
        /// </summary>
        static readonly Dictionary<string, string> LegacyAppServiceEnvironmentDictionary =
            new Dictionary<string, string>
            {
                { "api.user_name",                      "TELRARIO_TeamServerUserName"                   },
                { "api.service_key",                    "TELRARIO_TeamServerServiceKey"                 },
                { "api.api_key",                        "TELRARIO_TeamServerApiKey"                     },
                { "api.url",                            "TELRARIO_TeamServerUrl"                        },
                { "agent.logger.level",                 "TELRARIO_LogLevel"                             },
                { "agent.dotnet.secret.log_detailed_findings", "TELRARIO_LogDetailedFindings"           },
                { "agent.dotnet.debug.log_method_sigs", "TELRARIO_ShouldLogMethodSignatures"            },
                { "agent.dotnet.debug.log_modified_il", "TELRARIO_ShouldLogModifiedIL"                  },
                { "assess.stacktraces",                 "TELRARIO_StackTraceConfig"                     },
                { "assess.cache.enable_stacktrace_cache","TELRARIO_CacheStackTraces"                    },
                { "agent.dotnet.thread_analysis",       "TELRARIO_ThreadAnalysis"                       },
                { "agent.dotnet.web_module_whitelist",  "TELRARIO_ResponseUrlWhitelistRegex"            },
                { "agent.dotnet.enable_instrumentation_optimizations",  "TELRARIO_EnableInstrumentationOptimizations" },
                { "server.name",                        "TELRARIO_ServerName"                           },
                { "server.tags",                        "TELRARIO_ServerTags"                           },
                { "server.environment",                 "TELRARIO_ServerEnvironment"                    },
                { "application.version",                "TELRARIO_AppVersion"                           },
                { "application.group",                  "TELRARIO_AppGroup"                             },
                { "application.name",                   "TELRARIO_AppName"                              },
                { "application.tags",                   "TELRARIO_AppTags"                              },
                { "inventory.tags",                     "TELRARIO_LibraryTags"                          },
                { "assess.tags",                        "TELRARIO_FindingTags"                          },
                { "agent.dotnet.secret.should_connect", "TELRARIO_ShouldConnectToTeamServer"            },
                { "assess.enable",                      "TELRARIO_ForceAssessmentMode"                  },
                { "protect.enable",                     "TELRARIO_ForceProtectMode"                     },
                { "agent.dotnet.secret.finding_header", "TELRARIO_Assess.Log.HeaderFindings"            },
                { "agent.dotnet.container",             "AGENT__DOTNET__CONTAINER"                      },
            };

        /// <summary>
        /// A fixed dialect, separate from the plain Environment dialect that
        /// EnvironmentalTranslator reports, even though both produce environment variable names.
        /// </summary>
        public Dialect Dialect
        {
            get { return Dialect.LegacyAzureEnvironment; }
        }

        /// <summary>
        /// This is an iterator, so nothing runs until the result is enumerated; a null key throws
        /// from TryGetValue at that point, not at the call. A key that has moved is found only if
        /// its own name is listed.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            string value;
            // The stored names are mixed case but are always returned upper-cased, e.g.
            // "TELRARIO_TeamServerUrl" is yielded as "TELRARIO_TEAMSERVERURL", so lookups must
            // match upper-case variable names. A dotted name such as
            // "TELRARIO_Assess.Log.HeaderFindings" keeps its dots.
            if (LegacyAppServiceEnvironmentDictionary.TryGetValue(originalKey, out value))
            {
                 // ToUpperInvariant makes the result independent of the current culture; the
                 // all-caps container name passes through unchanged.
                 yield return value.ToUpperInvariant(); 
            } 
        }
    }
}
