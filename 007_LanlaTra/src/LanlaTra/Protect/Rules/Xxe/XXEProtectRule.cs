/*
 * Watches XML reader and DTD parser hook calls for external entity references, and blocks or
 * reports them. OnXmlRead opens a new XmlContext in the shared _contextAccessor.Current when the
 * reader's parsing-function state matches a document-start pattern, and closes it when it matches
 * a document-end pattern. Between those points, OnDtdParseStart can block an external entity by
 * throwing, while OnDtdParseEnd records resolved and external entities in the context. At document
 * end, an attacked context whose body holds SYSTEM or PUBLIC ENTITY declarations is sent as a
 * sample, unless a block has already reported it. Configure must run first so that Mode reflects
 * the settings.
 */
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalteNo.TeamServerMessages.AppCreate;

namespace LanlaTra.Protect.Rules.Xxe
{
    public class XXEProtectRule : IConfigurableProtectRule, IXXEProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("XXEProtectRule");
        private const string RuleId = "xxe";

        public string Id => RuleId;

        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// System ids that start with these are treated as paths, for example "/etc/x" or "./x".
        /// The test uses the raw, undecoded value.
        /// </summary>
        private static readonly string[] PathStrings = { "/", "." };
        /// <summary>
        /// These are searched for anywhere in the URL-decoded system id, so encoded forms such as
        /// "%2e%2e%2f" still count.
        /// </summary>
        private static readonly string[] PathUpStrings = { "../", "..\\" };

        /// <summary>
        /// Matches optional leading backslashes, then one to three letters and a colon, as in
        /// "C:\\x". Any text may follow the colon.
        /// </summary>
        private static readonly Regex WindowsFilePattern
            = new Regex(@"^[\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);

        /// <summary>
        /// Finds ENTITY declarations that use a SYSTEM or PUBLIC keyword. The lazy (.*?) ends each
        /// match at the first closing angle bracket.
        /// </summary>
        private static readonly Regex ExternalEntityPattern
            = new Regex("(?:(<!ENTITY(\\s+)[a-zA-Z0-f]+(\\s+)(SYSTEM|PUBLIC)(\\s+)(.*?)>))",
                        RegexOptions.Compiled);

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IXmlTextReaderImplReflector _xmlTextReaderImplReflector;
        private readonly IDtdEntityInfoReflector _dtdReflector;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        /// <summary>
        /// Holds the per-document XmlContext that all the event handlers share. It is null between
        /// documents.
        /// </summary>
        private readonly IXmlContextAccessor _contextAccessor;

        public XXEProtectRule(
            IRequestContext                requestContext,
            IProtectSampleRecorder         sampleRecorder,
            IExclusionManager              exclusionManager,
            IStackTraceProvider            stackTraceProvider,
            IProtectRuleModeEvaluator      ruleModeEvaluator,
            IXmlTextReaderImplReflector    xmlTextReaderImplReflector,
            IDtdEntityInfoReflector        dtdReflector,
            IHttpUtility                   httpUtility,
            IProtectDataSanitizer          protectDataSanitizer,
            IXmlContextAccessor            contextAccessor
            )
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _xmlTextReaderImplReflector = xmlTextReaderImplReflector;
            _dtdReflector = dtdReflector;
            _httpUtility = httpUtility;
            _protectDataSanitizer = protectDataSanitizer;
            _contextAccessor = contextAccessor;
        }

        public void Configure()
        {
            // Until this runs, Mode holds the enum's default value, so the event handlers depend
            // on Configure being called first.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.xxe.mode", Id);
        }

        private bool ShouldXmlEventBeIgnored()
        {
            return Mode == ProtectionMode.OFF;
        }

        /*
         * Receives a call for every Read() on an XmlReader to determine whether to start or end an
         * XmlContext. At the end of a doc, the sample is recorded. Individual reads on XmlReaders
         * must be blocked via the OnDtdParseStart event.
         */
        public void OnXmlRead(object thisObject)
        {
            if (ShouldXmlEventBeIgnored()) return;

            // These values are read from the reader's internal state through the reflector. A
            // document start or end is recognised only when the current, next and next-next values
            // all match exactly; any other combination ignores the read.
            int parsingFunctionXmlReader = _xmlTextReaderImplReflector.GetParsingFunction(thisObject);

            if (parsingFunctionXmlReader == 4)
            {
                int parsingFunctionNextXmlReader = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);

                int parsingFunctionNextNextXmlReader = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);

                if (parsingFunctionNextXmlReader == 5 && parsingFunctionNextNextXmlReader == 0)
                {
                    XmlStartDoc(thisObject);
                }
            }
            else if (parsingFunctionXmlReader == 7)
            {
                int parsingFunctionNextXmlReader = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);

                int parsingFunctionNextNextXmlReader = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);

                if (parsingFunctionNextXmlReader == 5 && parsingFunctionNextNextXmlReader == 0)
                {
                    XmlEndDoc(thisObject);
                }
            }
        }

        private void XmlStartDoc(object thisObject)
        {
            Logger.Trace(() => $"XXEProtectRule - XmlStartDoc START this:{thisObject.GetHashCode()}");

            // This replaces any context already stored, so state left over from an earlier
            // document does not carry into this one.
            _contextAccessor.Current = new XmlContext();
        }

        public void OnDtdParseStart(object thisObject, object[] paramArray)
        {
            // The length check runs before the mode check, so an array of the wrong size throws
            // even when the rule is off.
            if (paramArray.Length != 4)
                throw new ArgumentException($"{paramArray} must have 4 values.", nameof(paramArray));

            if (ShouldXmlEventBeIgnored()) return;
            // Outside blocking mode nothing is blocked here. External entities are then only
            // flagged by OnDtdParseEnd and reported at document end.
            if (!ProtectHelper.IsInBlockingMode(this)) return;

            // A DTD can be parsed before any document-start pattern has been seen. The context is
            // created on demand because BlockXxeAttack writes into it.
            if (_contextAccessor.Current == null)
                _contextAccessor.Current = new XmlContext();

            // As the trace shows, index 0 is the public id, 1 the system id, 2 the base URI and 3
            // the entity name. A missing or empty system id or name ends the check without
            // blocking.
            if (!(paramArray[1] is string systemId) || string.IsNullOrEmpty(systemId))
                return;

            if (!(paramArray[3] is string name) || string.IsNullOrEmpty(name))
                return;

            bool isExternal = IsExternalEntityId(systemId);

            Logger.Trace(() => $"PushExternalEntityOrSubset isExternal:{isExternal}" +
                               $" publicId:{paramArray[0]}, systemId:{paramArray[1]}, baseUri:{paramArray[2]}, entityName:{paramArray[3]}");

            if (!isExternal) return;

            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
            {
                // A matching code exclusion lets the entity load without being blocked.
                if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack))
                {
                    return;
                }
            }

            var entity = new EntityWrapper(paramArray[0] as string, systemId);

            BlockXxeAttack(thisObject, stack, entity);
        }

        public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
        {
            if (paramArray.Length != 4)
                throw new ArgumentException("paramArray is an unexpected size.");

            if (ShouldXmlEventBeIgnored()) return;

            // paramArray[0] is the parser's entity object; its ids are read through _dtdReflector.
            var entityObj = paramArray[0];
            if (entityObj == null) return;

            // Without an open document context there is nowhere to record the outcome, so the call
            // does nothing.
            if (_contextAccessor.Current == null) return;

            var entity = _dtdReflector.GetEntity(entityObj);

            if (entity?.SystemId == null) return;

            bool entityResolvedSuccessfully = false;

            // retObject is the resolver's result: a Task<bool> when parsing is async, and a boxed
            // bool otherwise.
            if (isAsync)
            {
                Task<bool> task = retObject as Task<bool>;
                if (task != null)
                {
                    using (var waitHandle = new System.Threading.EventWaitHandle(false,
                        System.Threading.EventResetMode.ManualReset))
                    {
                        task.ContinueWith(result =>
                        {
                            // A faulted or cancelled task leaves entityResolvedSuccessfully false.
                            if (result.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                            {
                                entityResolvedSuccessfully = result.Result;
                            }

                            waitHandle.Set();

                            // this weirdly returns the original task
                            return task;
                        });

                        // The calling thread blocks until the continuation signals, so the flag is
                        // set before it is read below. The handle is disposed only after this wait
                        // returns.
                        waitHandle.WaitOne();
                    }
                }
            }
            else
            {
                entityResolvedSuccessfully = (bool)retObject;
            }

            if (entityResolvedSuccessfully)
            {
                _contextAccessor.Current.ResolvedEntities.Add(entity);
            }

            // Attacked is set for any external id, even if loading failed. EffectiveAttack needs
            // both conditions: a "file:" id that resolved true sets both flags, and the
            // document-end report then says Exploited rather than Blocked.
            bool isExternal = IsExternalEntityId(entity.SystemId);
            if (isExternal)
            {
                _contextAccessor.Current.Attacked = true;
            }

            if (entityResolvedSuccessfully && isExternal)
            {
                _contextAccessor.Current.EffectiveAttack = true;
            }

            Logger.Trace(() => $"OnDtdParseEnd " +
                               $"thisObject:{thisObject.GetHashCode()} " +
                               $"parsed:{entityResolvedSuccessfully}, " +
                               $"isExternal:{isExternal}, " +
                               $"publicId:{entity.PublicId}, " +
                               $"systemId:{entity.SystemId}");
        }

        /// <summary>
        /// BlockXxeAttack passes false here, and XmlEndDoc passes the context's EffectiveAttack
        /// flag.
        /// </summary>
        private static UserInputDTM CreateXxeInput(bool attackEffective)
        {
            return new UserInputDTM
            {
                Applicable = true,
                ConfirmedAttack = true,
                Effective = attackEffective,
                Time = DateTime.UtcNow,
                Type = UserInputType.UNKNOWN,
                Name = "XML Prolog"
            };
        }

        /// <summary>
        /// This reads _contextAccessor.Current, so callers must have an open context; both callers
        /// ensure one exists.
        /// </summary>
        private XxeDetailsDTM CreateXxeDetails(string xml, List<DeclaredEntity> declaredEntities)
        {
            return new XxeDetailsDTM
            {
                DeclaredEntities = declaredEntities,
                EntitiesResolved = _contextAccessor.Current.GetResolvedEntities(),
                Xml = xml
            };
        }

        /// <remarks>
        /// This method will always throw <see cref="AttackBlockedException"/> and so will never return
        /// </remarks>
        private void BlockXxeAttack(object thisObject, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, 
            EntityWrapper entity)
        {
            // The blocked entity is added before reporting so that the sample's resolved-entities
            // list includes it.
            _contextAccessor.Current.ResolvedEntities.Add(entity);

            string xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);

            var declaredEntities = ScanXmlForDeclaredEntities(xml);
            var userInput = CreateXxeInput(false);
            var attackDetails = CreateXxeDetails(xml, declaredEntities);

            // Setting this flag makes XmlEndDoc drop the context without sending a second sample
            // for the same document.
            _contextAccessor.Current.AttackReported = true;
            ReportXxeAttack(userInput, attackDetails, stack, RuleAttackResult.Blocked);

            throw new AttackBlockedException(RuleId);
        }

        public List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
        {
            var declaredEntities = new List<DeclaredEntity>();

            if (string.IsNullOrEmpty(xml)) return declaredEntities;

            // Null or empty xml returns an empty list before this point. Each match gives an End
            // that is exclusive: a match at index 10 with length 40 yields Start 10 and End 50.
            var xsdEntityMatches = ExternalEntityPattern.Matches(xml);

            for (int i = 0; i < xsdEntityMatches.Count; i++)
            {
                var match = xsdEntityMatches[i];
                declaredEntities.Add(new DeclaredEntity
                {
                    Start = match.Index,
                    End = match.Index + match.Length
                });
            }

            return declaredEntities;
        }

        private void XmlEndDoc(object thisObject)
        {
            Logger.Trace(() => $"XXEProtectRule - XmlEndDoc END this:{thisObject.GetHashCode()}");

            // A document end with no open context is ignored, for example after an earlier end
            // already cleared it.
            if (_contextAccessor.Current == null) return;

            if (_contextAccessor.Current.AttackReported)
            {
                _contextAccessor.Current = null;
                return;
            }

            // When the rule is off the context is discarded without reporting.
            if (Mode == ProtectionMode.OFF)
            {
                _contextAccessor.Current = null;
                return;
            }

            if (_contextAccessor.Current.Attacked)
            {
                string xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);

                var declaredEntities = ScanXmlForDeclaredEntities(xml);

                // An entity flagged as external in OnDtdParseEnd is reported only if the body text
                // also contains a SYSTEM or PUBLIC ENTITY declaration.
                if (declaredEntities.Count > 0)
                {
                    IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();

                    if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
                    {
                        if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack))
                        {
                            return;
                        }
                    }

                    var userInput = CreateXxeInput(_contextAccessor.Current.EffectiveAttack);
                    var attackDetails = CreateXxeDetails(xml, declaredEntities);

                    // Effective attacks are reported as Exploited, and all others as Blocked.
                    ReportXxeAttack(userInput, attackDetails, stack, userInput.Effective ? RuleAttackResult.Exploited : RuleAttackResult.Blocked);
                }
            }

            // Clearing the context here ends the document, so the next document start begins with
            // fresh flags.
            _contextAccessor.Current = null;
        }

        /// <summary>
        /// systemId must be non-null. OnDtdParseStart checks for null or empty, and OnDtdParseEnd
        /// checks for null, before calling this.
        /// </summary>
        public bool IsExternalEntityId(string systemId)
        {
            if (systemId.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase) ||
                systemId.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase) ||
                systemId.EndsWith(".ent", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (systemId.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            for (int i = 0; i < PathStrings.Length; i++)
            {
                if (systemId.StartsWith(PathStrings[i]))
                {
                    return true;
                }
            }

            // Only the parent-directory test uses the decoded text. For example, "a%2e%2e%2fb"
            // decodes to "a../b" and returns true.
            var decodedUri = _httpUtility.UrlDecode(systemId);

            for (int j = 0; j < PathUpStrings.Length; j++)
            {
                if (decodedUri.Contains(PathUpStrings[j]))
                {
                    return true;
                }
            }

            // This is the last test. A drive-style id such as "C:\\boot.ini" returns true, while a
            // plain "data.xml" fails every test and returns false.
            return WindowsFilePattern.IsMatch(systemId);
        }

        private void ReportXxeAttack(UserInputDTM userInput,
            XxeDetailsDTM injection,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
            RuleAttackResult attackResult)
        {
            // The details are sanitized and serialized to JSON, then wrapped in JRaw so they are
            // embedded as JSON rather than as a quoted string. Blocked is derived from
            // attackResult, and the timestamp reuses the input's time so that the two agree.
            var protectRuleSample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(
                    JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = attackResult == RuleAttackResult.Blocked,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            _sampleRecorder.RecordSample(_requestContext.Current, RuleId, protectRuleSample, attackResult, true);
        }
    }
}
