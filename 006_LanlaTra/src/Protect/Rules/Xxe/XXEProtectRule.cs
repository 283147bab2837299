using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors.Model;
using Newtonsoft.Json.Linq;


namespace LanlaTra.Protect.Rules.Xxe
{
    /// <summary>
    /// Watches reader start/end and DTD entity events; blocks in blocking mode, otherwise records a
    /// sample at document end.
    /// </summary>
    public class XXEProtectRule : IConfigurableProtectRule
    {
        // Helps to retrieve XML representation of the document being parsed
        private static readonly XmlTextReaderImplReflector _xmlTextReaderImplReflector = new XmlTextReaderImplReflector();
        private static readonly IDtdEntityInfoReflector _dtdReflector = new IDtdEntityInfoReflector();
        private static readonly SchemaEntityClr2Reflector _schemaEntityReflector = new SchemaEntityClr2Reflector();

        public const string RuleId = "xxe";
        public string Id => RuleId;

        public XXEProtectRule(IRequestContext requestContext, IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // Starts inert until Configure sets a mode, so events before configuration are
            // ignored.
            Mode = ProtectionMode.NO_ACTION;
        }

        public ProtectionMode Mode { get; private set; }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.xxe.mode", Id, null, appSettings);
        }

        private bool ShouldXmlEventBeIgnored()
        {
            if (Mode == ProtectionMode.NO_ACTION)
            {
                return true;
            }

            return false;
        }

        // Only looking at reads that start with DOCTYPE and end with END_DOCUMENT
        //  (Document being the full doc including DTD and entities) With the condition that the next
        // parsing function is ParseDocumentContent and the 2nd function after that is Eof we should
        // have enough to analyze the xml and determine if it should be reported
        public void OnXmlRead(object thisObject)
        {
            if (ShouldXmlEventBeIgnored())
            {
                return;
            }

            if(thisObject == null)
            {
                return;
            }

            // This when the full doc is being parsed
            var parsingFunction = _xmlTextReaderImplReflector.GetParsingFunction(thisObject);

            // Only the start-of-document and end-of-document states matter; both require next and
            // next-next states 5 then 0 so only a whole-document read is tracked.
            if (parsingFunction == 4)
            {
                // Document
                // Next must be a call to DocType followed by a call to Eof
                // This pattern tells us it is a call like: XmlReader.Create(...).Read();
                var nextReadFunction = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                var nextNextReadFunction = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                if (nextReadFunction == 5 && nextNextReadFunction == 0)  // DocType or EOF
                {
                    XmlStartDoc(thisObject);
                }
            }
            else if (parsingFunction == 7)
            {
                var nextReadFunction = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                var nextNextReadFunction = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                if (nextReadFunction == 5 && nextNextReadFunction == 0)  // DocType or EOF
                {
                    XmlEndDoc(thisObject);
                }
            }
        }

        private static void XmlStartDoc(object thisObject)
        {
            Logging.LogVerbose(() => $"XXEProtectRule - XmlStartDoc START this:{thisObject.GetHashCode()}");
            // Replaces any earlier context on this thread, dropping state from a document that
            // never reached its end.
            _xmlContext = new XmlContext();
        }

        //
        // Allows this class to look at the arguments of an external entity or subset being pushed
        // onto the reader
        //
        public void OnDtdParseStart(object thisObject, object[] paramArray)
        {
            if (ShouldXmlEventBeIgnored())
            {
                return; // Monitoring not active
            }

            // Only acted upon in blocking mode
            if(!ProtectHelper.IsInBlockingMode(this))
            {
                return;
            }

            // thisObject will be an XmlTextReaderImpl instance
            if (paramArray == null || paramArray.Length < 4)
            {
                return;
            }

            // A context is created here too, since DTD parsing can arrive without a tracked
            // document start.
            if (_xmlContext == null)
            {
                _xmlContext = new XmlContext();
            }

            var systemId = paramArray[1] as String;
            // An empty system id means the entity is internal and has nothing to fetch.
            if (string.IsNullOrEmpty(systemId)) // Relative or null, parse internal
            {
                return;
            }

            var entityName = paramArray[3] as String;
            if (string.IsNullOrEmpty(entityName)) // We're looking at the full document, not an entity
            {
                return;
            }

            var isExternal = IsExternalEntityId(systemId);
            Logging.LogVerbose(() => $"PushExternalEntityOrSubset isExternal:{isExternal} "
                    + $"publicId:{paramArray[0]}, systemId:{paramArray[1]}, baseUri:{paramArray[2]}, entityName:{paramArray[3]}");
            if (isExternal) // An entity must be external to be a bad thing
            {
                var stack = _stackTraceProvider.GenerateProtectStackTrace();
                // HasCodeExclusions is checked first so the usually empty case skips matching the
                // stack.
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                    _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack))
                {
                    return;
                }

                var entityWrapper = new EntityWrapper(paramArray[0] as String, systemId);
                BlockXxeAttack(thisObject, stack, entityWrapper);
            }
        }

        private void BlockXxeAttack(object thisObject,
                                    List<ProtectionRuleSampleStackTraceElement> stack,
                                    EntityWrapper entity)
        {
            // The entity is recorded before reporting so it appears in EntitiesResolved of the
            // sample.
            _xmlContext.ResolvedEntities.Add(entity);

            var xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);
            var declaredEntities = ScanXmlForDeclaredEntities(xml);

            var injection = CreateXxeDetails(xml, declaredEntities, false);
            ReportXxeAttack(injection, stack, RuleAttackResult.BLOCKED);
            // Marked before the throw so the matching XmlEndDoc does not report this document
            // again.
            _xmlContext.AttackReported = true;

            // Throwing aborts the host's parse before the entity is fetched.
            throw new AttackBlockedException(RuleId); // We have to stop the user code here!
        }

        public void OnDtdParseStartClr2(object thisObject, object[] paramArray)
        {
            if (ShouldXmlEventBeIgnored())
            {
                return; // Monitoring not active
            }

            if (_xmlContext == null)
            {
                _xmlContext = new XmlContext();
            }

            if (paramArray == null || paramArray.Length < 1 || paramArray[0] == null)
            {
                return;
            }

            // Without a resolver, external entities are never fetched, so there is nothing to
            // block or report.
            if (_xmlTextReaderImplReflector.IsResolverNull(thisObject))
            {
                return; // No resolver - we will not resolve entities anyway
            }

            var schemaEntity = paramArray[0];

            var entity = _schemaEntityReflector.GetEntity(schemaEntity);
            if (entity == null)
            {
                return;
            }

            var systemId = entity.SystemId;

            var isExternal = IsExternalEntityId(systemId);
            Logging.LogVerbose(() => $"XXEProtectRule CLR2 DTD - systemId:{entity.SystemId} isExternal:{isExternal}");

            if (isExternal)
            {
                if(ProtectHelper.IsInBlockingMode(this))
                {
                    var stack = _stackTraceProvider.GenerateProtectStackTrace();
                    if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                        _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack))
                    {
                        return;
                    }

                    BlockXxeAttack(thisObject, stack, entity);
                }
                else
                {
                    // Monitor mode only records the entity; reporting waits for XmlEndDoc so the
                    // full document can be sampled.
                    _xmlContext.ResolvedEntities.Add(entity);
                    _xmlContext.Attacked = true;
                    _xmlContext.EffectiveAttack = true;
                }
            }
        }

        private static XxeDetailsDTM CreateXxeDetails(string xml,
                                                      List<DeclaredEntity> declaredEntities,
                                                      bool attackEffective)
        {
            // Create UserInput that was used
            var userInput = new UserInputDTM
            {
                Applicable = true,
                ConfirmedAttack = true,
                DocumentType = UserInputDocumentType.XML,
                Effective = attackEffective,
                Time = DateTime.UtcNow,
                Type = UserInputType.ENTITY_HEADER,
                Name = "xml",
                Value = xml
            };

            return new XxeDetailsDTM
            {
                DeclaredEntities = declaredEntities,
                EntitiesResolved = _xmlContext.GetResolvedEntities(),
                Input = userInput,
                Xml = xml // Custom Field
            };
        }

        // Declared entities are declared with patterns like:
        // <!ENTITY url SYSTEM "http://localhost:8082/echo?msg=test">
        // Regex is so this will be faster than running 3 checks back to back (this method gets called a lot!)
        public static List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
        {
            var retVal = new List<DeclaredEntity>();
            if (string.IsNullOrEmpty(xml))
            {
                return retVal;
            }

            // Each match yields only its character offsets, e.g. a match at index 10 with length
            // 40 gives Start 10 and End 50.
            MatchCollection matches = EXTERNAL_ENTITY_PATTERN.Matches(xml);
            for (int i = 0; i < matches.Count; i++)
            {
                var m = matches[i];
                var entity = new DeclaredEntity();
                entity.Start = m.Index;
                entity.End = m.Index + m.Length;
                retVal.Add(entity);
            }

            return retVal;
        }

        public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
        {
            if (ShouldXmlEventBeIgnored())
            {
                return; // Monitoring not active
            }

            if (paramArray == null || paramArray.Length < 1)
            {
                return;
            }

            var schemaEntity = paramArray[0];
            if (schemaEntity == null)
            {
                return;
            }

            // Without a context there is no document start to attach the result to, so the event
            // is dropped.
            if (_xmlContext == null)
            {
                return;
            }

            var entity = _dtdReflector.GetEntity(schemaEntity);
            if (entity == null)
            {
                return;
            }

            bool entityResolvedSuccessfully;
            if (isAsync)
            {
                if (retObject is Task<bool> task)
                {
                    // Blocks on the async parse result so the outcome is known before the context
                    // is updated.
                    entityResolvedSuccessfully = task.GetAwaiter().GetResult();
                }
                else
                {
                    entityResolvedSuccessfully = false;
                }
            }
            else
            {
                // The synchronous overload is expected to return a boxed bool; anything else
                // throws here.
                entityResolvedSuccessfully = (bool) retObject;
            }

            if (entityResolvedSuccessfully)
            {
                _xmlContext.ResolvedEntities.Add(entity);
            }

            var isExternal = IsExternalEntityId(entity.SystemId);
            if (isExternal)
            {
                // Attacked marks an attempt; EffectiveAttack below needs the entity to have
                // resolved as well.
                _xmlContext.Attacked = true; // This may not be an Effective attack if parsing failed
            }

            if (entityResolvedSuccessfully && isExternal)
            {
                _xmlContext.EffectiveAttack = true;
            }

            Logging.LogVerbose(() => $"{nameof(OnDtdParseEnd)} thisObject:{thisObject.GetHashCode()} "
                                   + $"parsed:{entityResolvedSuccessfully}, isExternal:{isExternal}, "
                                   + $"publicId:{entity.PublicId}, systemId:{entity.SystemId}");
        }

        private void XmlEndDoc(object thisObject)
        {
            Logging.LogVerbose(() => $"XXEProtectRule - XmlEndDoc END this:{thisObject.GetHashCode()}");
            if (_xmlContext == null)
            {
                return; // Cannot be attacked, we didn't see it start at the start of doc ...
            }

            var context = _xmlContext;
            // The context is cleared on every exit path so the next document on this thread starts
            // fresh.
            if (context.AttackReported)
            {
                _xmlContext = null;
                return; // Two readers active (parent/child) in one document ... report/block on first one
            }

            if (ProtectHelper.IsInBlockingMode(this))
            {
                _xmlContext = null;
                return; // Do nothing else, dtd parse will have blocked the attack for us
            }

            // XmlEndDoc is still used in monitor mode - to send the xml sample to TS
            if (context.Attacked)
            {
                var xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);

                var declaredEntities = ScanXmlForDeclaredEntities(xml);
                // There should usually be declared Entities - it means we found something to attack
                if (declaredEntities != null && declaredEntities.Count > 0)
                {
                    var stack = _stackTraceProvider.GenerateProtectStackTrace();
                    if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                        _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stack))
                    {
                        // An excluded stack returns early and leaves the context set until the
                        // next XmlStartDoc replaces it.
                        return;
                    }

                    var injection = CreateXxeDetails(xml, declaredEntities, context.EffectiveAttack);
                    // Effective attacks are reported as ATTACK, attempts that did not resolve as
                    // PROBING.
                    var attackResult = injection.Input.Effective ? RuleAttackResult.ATTACK : RuleAttackResult.PROBING;
                    ReportXxeAttack(injection, stack, attackResult);
                }
            }

            _xmlContext = null;
        }

        /// <summary>
        /// Case is ignored for the scheme checks but not for the path checks; a null systemId
        /// throws.
        /// </summary>
        public static bool IsExternalEntityId(string systemId)
        {
            // Don't do any conversion, just compare the string as sent
            // Protocols: http: https: file: ftp: jar: gopher:

            if (systemId.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || systemId.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                || systemId.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || systemId.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase)
                || systemId.StartsWith("jar:", StringComparison.OrdinalIgnoreCase)
                || systemId.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // unix style relative
            for (var i = 0; i < PATH_STRS.Length; i++)
            {
                // Any id starting with "/" or "." counts as a local path, e.g. "/etc/x" or
                // "./a.xml".
                if (systemId.StartsWith(PATH_STRS[i]))
                {
                    return true;
                }
            }

            // Path names with '..' anywhere
            for (var i = 0; i < PATH_UP_STRS.Length; i++)
            {
                if (systemId.Contains(PATH_UP_STRS[i]))
                {
                    return true;
                }
            }

            // Absolute windows path
            return WINDOWS_FILE_PATTERN.IsMatch(systemId);
        }

        // This method sets sample.Blocked based on the attackResult
        private void ReportXxeAttack(XxeDetailsDTM injection, List<ProtectionRuleSampleStackTraceElement> stack,
                                             RuleAttackResult attackResult)
        {
            var sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(injection)),
                Blocked = attackResult == RuleAttackResult.BLOCKED,
                Stack = stack,
                Input = injection.Input,
                Timestamp = new ProtectRuleSampleTimestamp(injection.Input.Time)
            };

            // Stored against the current request so the sample is tied to the request being
            // served.
            _sampleRecorder.RecordSample(_requestContext.Current, RuleId, sample, attackResult, true);
        }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        private static string[] PATH_STRS = { "/", "." };
        private static string[] PATH_UP_STRS = { "../", "..\\" };

        /// <summary>
        /// One context per thread, matching the one-call-stack lifetime of XmlContext.
        /// </summary>
        [ThreadStatic]
        private static XmlContext _xmlContext;
        /// <summary>
        /// [a-zA-Z0-f] spans the ASCII range '0' to 'f', which also includes ':', '&lt;', '=', '@',
        /// '_' and uppercase letters.
        /// </summary>
        private static Regex EXTERNAL_ENTITY_PATTERN = new Regex(@"(?:(<!ENTITY(\s+)[a-zA-Z0-f]+(\s+)(SYSTEM|PUBLIC)(\s+)(.*?)>))", RegexOptions.Compiled);
        private static Regex WINDOWS_FILE_PATTERN = new Regex(@"^[\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);
    }
}
