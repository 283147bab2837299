/*
 * Maps a dotted configuration key to one legacy environment variable name through a fixed lookup
 * table, and reports the legacy Azure dialect for the names it yields. TranslateKey yields the
 * mapped name when the key is in the table and an empty sequence otherwise, so callers must cope
 * with keys that have no legacy form.
 */
using System.Collections.Generic;
using DalteNo.Configurations.Models;

namespace DalteNo.Configurations.Translators
{
    /// <summary>
    /// Handles translating keys in dotted notation to the environment variables used by our Azure App Service Extension
    /// </summary>
    public class LegacyAzureEnvironmentTranslator : ITranslator
    {
        /// <summary>
        /// Keys are matched with the default case-sensitive comparer, so "api.url" finds
        /// "TELRARIO_TeamServerUrl" while "API.URL" finds nothing. The initializer calls Add for
        /// each pair, so a repeated key throws when the type is first initialized and makes the
        /// class unusable, while different keys may share a value. A stored name with dots, such as
        /// the finding header entry, keeps its dots after upper-casing.
        /// </summary>
        private static readonly Dictionary<string, string> s_KeyMap =
            new Dictionary<string, string>
            {
                /* TeamServer keys */

                { "api.user_name"                                    , "TELRARIO_TeamServerUserName"              },
                { "api.service_key"                                  , "TELRARIO_TeamServerServiceKey"            },
                { "api.api_key"                                      , "TELRARIO_TeamServerApiKey"                },
                { "api.url"                                          , "TELRARIO_TeamServerUrl"                   },
                { "agent.logger.level"                               , "TELRARIO_LogLevel"                        },
                { "agent.dotnet.secret.log_detailed_findings"        , "TELRARIO_LogDetailedFindings"             },
                { "agent.dotnet.debug.log_method_sigs"               , "TELRARIO_ShouldLogMethodSignatures"       },
                { "agent.dotnet.debug.log_modified_il"               , "TELRARIO_ShouldLogModifiedIL"             },
                { "assess.stacktraces"                               , "TELRARIO_StackTraceConfig"                },
                { "assess.cache.enable_stacktrace_cache"             , "TELRARIO_CacheStackTraces"                },
                { "agent.dotnet.thread_analysis"                     , "TELRARIO_ThreadAnalysis"                  },
                { "agent.dotnet.web_module_whitelist"                , "TELRARIO_ResponseUrlWhitelistRegex"       },
                { "agent.dotnet.enable_instrumentation_optimizations", "TELRARIO_EnableInstrumentationOptimizations"},

                { "server.name"                            , "TELRARIO_ServerName"                       },
                { "server.tags"                            , "TELRARIO_ServerTags"                       },
                { "server.environment"                     , "TELRARIO_ServerEnvironment"                },
                { "application.version"                    , "TELRARIO_AppVersion"                       },
                { "application.group"                      , "TELRARIO_AppGroup"                         },
                { "application.name"                       , "TELRARIO_AppName"                          },
                { "application.tags"                       , "TELRARIO_AppTags"                          },
                { "inventory.tags"                         , "TELRARIO_LibraryTags"                      },
                { "assess.tags"                            , "TELRARIO_FindingTags"                      },
                { "agent.dotnet.secret.should_connect"     , "TELRARIO_ShouldConnectToTeamServer"        },
                { "assess.enable"                          , "TELRARIO_ForceAssessmentMode"              },
                { "protect.enable"                         , "TELRARIO_ForceProtectMode"                 },
                { "agent.dotnet.secret.finding_header"     , "TELRARIO_Assess.Log.HeaderFindings"        },
                { "agent.dotnet.container"                 , "AGENT__DOTNET__CONTAINER"                  },
            };

        /// <summary>
        /// Reports which key dialect the names from TranslateKey follow.
        /// </summary>
        public KeyDialect Dialect => KeyDialect.LegacyAzureEnvironment;

        /// <summary>
        /// As an iterator, the table lookup runs only when the result is enumerated, not when the
        /// method is called, and at most one name is yielded.
        /// </summary>
        public IEnumerable<string> TranslateKey(string originalKey)
        {
            // A null key throws from TryGetValue at enumeration time; an unmapped key ends the
            // sequence with no items.
            if (s_KeyMap.TryGetValue(originalKey, out string namespacedKey))
            {
                // Names are stored in mixed case but always returned upper-cased with the
                // invariant culture, e.g. "TELRARIO_LogLevel" gives "TELRARIO_LOGLEVEL"; mixed
                // case in the table only aids reading.
                yield return namespacedKey.ToUpperInvariant();
            }
        }
    }
}
