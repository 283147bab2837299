/*
 * Watches XML parsing for external entity declarations and either blocks the parse or reports what
 * happened once the document ends. Every handler reads and writes one XmlContext held on the
 * current thread's ProtectContext: OnXmlRead creates it at document start and clears it at
 * document end, and the DTD handlers set flags on it in between. In blocking mode, OnDtdParseStart
 * reports and throws at the first external entity. Otherwise OnDtdParseEnd records attacked,
 * resolved and effective flags, and XmlEndDoc turns them into one Exploited or Probed sample.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    public class XXEProtectRule : IXXEProtectRule, IConfigurableProtectRule
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("XXEProtectRule");

        /// <summary>
        /// Prefixes that mark a system id as a path: one starting with "/" or "." counts as
        /// external.
        /// </summary>
        private static readonly string[] PathStrings = new string[] { "/", "." };

        /// <summary>
        /// Parent-directory steps in either separator style; these are found anywhere in the id,
        /// not only at its start.
        /// </summary>
        private static readonly string[] PathUpStrings = new string[] { "../", "..\\" };

        /// <summary>
        /// Matches drive-letter style ids with optional leading backslashes, for example
        /// "C:\win.ini" or "\\\\c:foo".
        /// </summary>
        private static readonly Regex WindowsFilePattern = new Regex("^[\\\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);

        /// <summary>
        /// Finds DOCTYPE entity declarations with a SYSTEM or PUBLIC keyword; an internal entity
        /// such as &lt;!ENTITY x "v"&gt; has no keyword and is not matched.
        /// </summary>
        private static readonly Regex ExternalEntityPattern = new Regex("(?:(<!ENTITY(\\s+)[a-zA-Z0-f]+(\\s+)(SYSTEM|PUBLIC)(\\s+)(.*?)>))", RegexOptions.Compiled);

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IXmlTextReaderImplReflector _xmlTextReaderImplReflector;
        private readonly IDtdEntityInfoReflector _dtdReflector;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public string Id
        {
            get { return "xxe"; }
        }

        /// <summary>
        /// Until Configure runs, this holds the enum's default value.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        public XXEProtectRule(IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager, IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IXmlTextReaderImplReflector xmlTextReaderImplReflector, IDtdEntityInfoReflector dtdReflector, IHttpUtility httpUtility, IProtectDataSanitizer protectDataSanitizer)
        {
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _xmlTextReaderImplReflector = xmlTextReaderImplReflector;
            _dtdReflector = dtdReflector;
            _httpUtility = httpUtility;
            _protectDataSanitizer = protectDataSanitizer;
        }

        /// <summary>
        /// Reads the mode for this rule from the "protect.rules.xxe.mode" setting; call it again to
        /// pick up a changed setting.
        /// </summary>
        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.xxe.mode", Id);
        }

        private bool ShouldXmlEventBeIgnored()
        {
            return Mode == ProtectionMode.OFF;
        }

        /// <summary>
        /// Runs on each reader step; it acts only when the reflected parsing-function triple is (4,
        /// 5, 0) or (7, 5, 0), leading to document start and document end respectively. Any other
        /// combination is ignored.
        /// </summary>
        public void OnXmlRead(object thisObject)
        {
            if (ShouldXmlEventBeIgnored())
            {
                return;
            }

            int parsingFunction = _xmlTextReaderImplReflector.GetParsingFunction(thisObject);
            if (parsingFunction == 4)
            {
                int nextParsingFunction = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                int nextNextParsingFunction = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                if (nextParsingFunction == 5 && nextNextParsingFunction == 0)
                {
                    XmlStartDoc(thisObject);
                }
            }
            else if (parsingFunction == 7)
            {
                int nextParsingFunction = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                int nextNextParsingFunction = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                if (nextParsingFunction == 5 && nextNextParsingFunction == 0)
                {
                    XmlEndDoc(thisObject);
                }
            }
        }

        /// <summary>
        /// Replaces any earlier XmlContext, so flags from a previous document on this thread never
        /// carry into the new one; with no ProtectContext, nothing is tracked.
        /// </summary>
        private void XmlStartDoc(object thisObject)
        {
            Logger.Trace(() => string.Format("XXEProtectRule - XmlStartDoc START this:{0}", thisObject.GetHashCode()));
            IThreadData threadData = _threadDataContainer.ThreadData;
            if (threadData.ProtectContext != null)
            {
                threadData.ProtectContext.XmlContext = new XmlContext();
            }
        }

        /// <summary>
        /// Expects publicId, systemId, baseUri and entityName at indexes 0 to 3, matching the trace
        /// text below; a wrong length throws even when the rule is off.
        /// </summary>
        public void OnDtdParseStart(object thisObject, object[] paramArray)
        {
            if (paramArray.Length != 4)
            {
                throw new ArgumentException(string.Format("{0} must have 4 values.", paramArray), "paramArray");
            }

            if (ShouldXmlEventBeIgnored())
            {
                return;
            }

            // Outside blocking mode this handler does nothing; detection then relies on
            // OnDtdParseEnd and XmlEndDoc.
            if (!ProtectHelper.IsInBlockingMode(this))
            {
                return;
            }

            IThreadData threadData = _threadDataContainer.ThreadData;
            if (threadData.ProtectContext != null)
            {
                IProtectContext protectContext = threadData.ProtectContext;
                // Creates the context if document start was not seen, so BlockXxeAttack and
                // CreateXxeDetails have somewhere to record entities.
                if (protectContext.XmlContext == null)
                {
                    protectContext.XmlContext = new XmlContext();
                }
            }

            string systemId = paramArray[1] as string;
            // A missing systemId or entityName skips the check entirely, so only named entities
            // with a system id can be blocked here.
            if (string.IsNullOrEmpty(systemId))
            {
                return;
            }

            string entityName = paramArray[3] as string;
            if (string.IsNullOrEmpty(entityName))
            {
                return;
            }

            bool isExternal = IsExternalEntityId(systemId);
            Logger.Trace(() => string.Format("PushExternalEntityOrSubset isExternal:{0} publicId:{1}, systemId:{2}, baseUri:{3}, entityName:{4}", isExternal, paramArray[0], paramArray[1], paramArray[2], paramArray[3]));
            if (!isExternal)
            {
                return;
            }

            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
            // An exclusion match lets the entity load with nothing reported or recorded.
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                return;
            }

            EntityWrapper entity = new EntityWrapper(paramArray[0] as string, systemId);
            BlockXxeAttack(thisObject, stack, entity);
        }

        /// <summary>
        /// Runs after an entity resolve returns; retObject is its bool result, or a
        /// Task&lt;bool&gt; when isAsync is true.
        /// </summary>
        public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
        {
            if (paramArray.Length < 1)
            {
                throw new ArgumentException("paramArray is an unexpected size.");
            }

            if (ShouldXmlEventBeIgnored())
            {
                return;
            }

            object entityInfo = paramArray[0];
            if (entityInfo == null)
            {
                return;
            }

            IThreadData threadData = _threadDataContainer.ThreadData;
            // Without a context from document start or OnDtdParseStart, the outcome is dropped.
            if (threadData.ProtectContext?.XmlContext == null)
            {
                return;
            }

            EntityWrapper entity = _dtdReflector.GetEntity(entityInfo);
            if (entity?.SystemId == null)
            {
                return;
            }

            bool entityResolvedSuccessfully = false;
            // A faulted or cancelled task leaves entityResolvedSuccessfully false, so such an
            // entity counts at most as attacked, never effective.
            Task<bool> task = isAsync ? retObject as Task<bool> : null;
            if (task != null)
            {
                using (EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
                {
                    task.ContinueWith(result =>
                    {
                        if (result.Status == TaskStatus.RanToCompletion)
                        {
                            entityResolvedSuccessfully = result.Result;
                        }
                        waitHandle.Set();
                        return task;
                    });
                    // Blocks the calling thread until the continuation signals; the handle is
                    // disposed only after the signal, so Set never runs on a disposed handle.
                    waitHandle.WaitOne();
                }
            }
            else
            {
                entityResolvedSuccessfully = (bool)retObject;
            }

            XmlContext xmlContext = threadData.ProtectContext.XmlContext;
            if (entityResolvedSuccessfully)
            {
                xmlContext.ResolvedEntities.Add(entity);
            }

            bool isExternal = IsExternalEntityId(entity.SystemId);
            if (isExternal)
            {
                xmlContext.Attacked = true;
            }

            if (entityResolvedSuccessfully && isExternal)
            {
                xmlContext.EffectiveAttack = true;
            }

            Logger.Trace(() => string.Format("OnDtdParseEnd thisObject:{0} parsed:{1}, isExternal:{2}, publicId:{3}, systemId:{4}", thisObject.GetHashCode(), entityResolvedSuccessfully, isExternal, entity.PublicId, entity.SystemId));
        }

        /// <summary>
        /// Builds the input part of a sample; Effective is false for blocked attacks and the
        /// EffectiveAttack flag for end-of-document reports.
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
        /// EntitiesResolved is null when no XmlContext exists on the thread.
        /// </summary>
        private XxeDetailsDTM CreateXxeDetails(string xml, List<DeclaredEntity> declaredEntities)
        {
            return new XxeDetailsDTM
            {
                DeclaredEntities = declaredEntities,
                EntitiesResolved = _threadDataContainer.ThreadData.ProtectContext?.XmlContext?.GetResolvedEntities(),
                Xml = xml
            };
        }

        /// <summary>
        /// Adds the blocked entity to the resolved list before building details, so the report
        /// names it even though it was never loaded.
        /// </summary>
        private void BlockXxeAttack(object thisObject, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, EntityWrapper entity)
        {
            XmlContext xmlContext = _threadDataContainer.ThreadData.ProtectContext?.XmlContext;
            if (xmlContext != null)
            {
                xmlContext.ResolvedEntities.Add(entity);
            }

            string xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);
            List<DeclaredEntity> declaredEntities = ScanXmlForDeclaredEntities(xml);
            UserInputDTM userInput = CreateXxeInput(false);
            XxeDetailsDTM details = CreateXxeDetails(xml, declaredEntities);
            // The report goes out before the throw, so the sample is recorded even though the
            // parse stops here.
            ReportXxeAttack(userInput, details, stack, RuleAttackResult.Blocked);

            if (xmlContext != null)
            {
                // Lets XmlEndDoc skip a second report for this document.
                xmlContext.AttackReported = true;
            }

            // Propagates out of the hook and aborts the parse.
            throw new AttackBlockedException(Id);
        }

        /// <summary>
        /// Returns one span per matched declaration, Start inclusive and End exclusive; null or
        /// empty xml gives an empty list. For example &lt;!ENTITY x SYSTEM "a"&gt; at index 10 has
        /// length 22, giving Start 10 and End 32.
        /// </summary>
        public List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
        {
            List<DeclaredEntity> declaredEntities = new List<DeclaredEntity>();
            if (string.IsNullOrEmpty(xml))
            {
                return declaredEntities;
            }

            MatchCollection matches = ExternalEntityPattern.Matches(xml);
            for (int i = 0; i < matches.Count; i++)
            {
                Match match = matches[i];
                DeclaredEntity declaredEntity = new DeclaredEntity
                {
                    Start = match.Index,
                    End = match.Index + match.Length
                };
                declaredEntities.Add(declaredEntity);
            }

            return declaredEntities;
        }

        /// <summary>
        /// Decides the end-of-document report, then clears the context so the next document on this
        /// thread starts fresh.
        /// </summary>
        private void XmlEndDoc(object thisObject)
        {
            Logger.Trace(() => string.Format("XXEProtectRule - XmlEndDoc END this:{0}", thisObject.GetHashCode()));
            IProtectContext protectContext = _threadDataContainer.ThreadData.ProtectContext;
            if (protectContext?.XmlContext == null)
            {
                return;
            }

            // An attack already blocked and reported is not reported again.
            if (protectContext.XmlContext.AttackReported)
            {
                protectContext.XmlContext = null;
                return;
            }

            // Blocking mode handled every external entity at DTD parse start, so nothing remains
            // to report.
            if (ProtectHelper.IsInBlockingMode(this))
            {
                protectContext.XmlContext = null;
                return;
            }

            if (protectContext.XmlContext.Attacked)
            {
                string xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);
                List<DeclaredEntity> declaredEntities = ScanXmlForDeclaredEntities(xml);
                // Attacked is only reported when the body holds a SYSTEM or PUBLIC declaration;
                // with none, the context is just cleared.
                if (declaredEntities.Count > 0)
                {
                    IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();
                    IThreadData threadData = _threadDataContainer.ThreadData;
                    if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
                    {
                        // This early return leaves XmlContext in place instead of reaching the
                        // final clear.
                        return;
                    }

                    UserInputDTM userInput = CreateXxeInput(protectContext.XmlContext.EffectiveAttack);
                    XxeDetailsDTM details = CreateXxeDetails(xml, declaredEntities);
                    // A successful external resolve gives Exploited; otherwise the attempt counts
                    // as Probed.
                    RuleAttackResult attackResult = userInput.Effective ? RuleAttackResult.Exploited : RuleAttackResult.Probed;
                    ReportXxeAttack(userInput, details, stack, attackResult);
                }
            }

            protectContext.XmlContext = null;
        }

        /// <summary>
        /// Tests are ordered, and the first decisive one wins: extension, scheme, path prefix,
        /// parent step, drive letter. For example "schema.dtd" gives false, "a.dtd?x" passes on to
        /// the later tests and ends false, and "/etc/passwd" gives true through the "/" prefix.
        /// </summary>
        public bool IsExternalEntityId(string systemId)
        {
            // Decoding first means an encoded form such as "%2e%2e%2f" is tested as "../".
            string decodedId = _httpUtility.UrlDecode(systemId);

            if (decodedId.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase)
                || decodedId.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase)
                || decodedId.EndsWith(".ent", StringComparison.OrdinalIgnoreCase))
            {
                if (!ContainsSuspiciousChars(decodedId))
                {
                    return false;
                }
            }

            // Any of these schemes, compared case-insensitively, marks the id as external at once.
            if (decodedId.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || decodedId.StartsWith("https:", StringComparison.OrdinalIgnoreCase)
                || decodedId.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                || decodedId.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase)
                || decodedId.StartsWith("jar:", StringComparison.OrdinalIgnoreCase)
                || decodedId.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            for (int i = 0; i < PathStrings.Length; i++)
            {
                if (decodedId.StartsWith(PathStrings[i]))
                {
                    return true;
                }
            }

            for (int i = 0; i < PathUpStrings.Length; i++)
            {
                if (decodedId.Contains(PathUpStrings[i]))
                {
                    return true;
                }
            }

            // The last test; an id that passes every earlier test unflagged is external only if it
            // looks like a drive path.
            return WindowsFilePattern.IsMatch(decodedId);
        }

        /// <summary>
        /// Query or fragment characters stop a schema-like extension from clearing the id in
        /// IsExternalEntityId.
        /// </summary>
        private bool ContainsSuspiciousChars(string systemId)
        {
            return systemId.Contains("#") || systemId.Contains("?");
        }

        /// <summary>
        /// Turns the input and details into one protect sample and records it for the current
        /// request's thread data.
        /// </summary>
        private void ReportXxeAttack(UserInputDTM userInput, XxeDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, RuleAttackResult attackResult)
        {
            // Details are sanitized, serialized to JSON and wrapped in JRaw so the string is
            // embedded as JSON rather than quoted again.
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
            {
                Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = attackResult == RuleAttackResult.Blocked,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };
            _sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, sample, attackResult, true);
        }
    }
}
