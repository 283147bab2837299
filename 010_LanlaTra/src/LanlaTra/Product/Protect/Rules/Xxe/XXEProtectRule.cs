/*
 * Detects XML external entity (XXE) use while an XML parser object, passed in as thisObject and
 * read through reflector interfaces, processes a document, then either blocks it or reports it as
 * a sample. OnXmlRead watches the parser's pending parsing functions to find document start and
 * end. Start gives the request's per-thread ProtectContext a fresh XmlContext, and end reports and
 * clears it. In blocking mode, OnDtdParseStart checks each entity's system id as it is pushed,
 * reports the entity and throws before resolution. Otherwise, OnDtdParseEnd records resolution
 * results and attack flags in XmlContext, and XmlEndDoc reports the result as Exploited or
 * Ineffective. Configure sets Mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DalteNo.Serialization;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities;
using NLog;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Product.Protect.Rules.Xxe
{
    /// <inheritdoc cref="IXXEProtectRule" />
    public class XXEProtectRule : IXXEProtectRule, IConfigurableProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("XXEProtectRule");

        /// <summary>
        /// A system id that begins with either string is treated as a local path and therefore
        /// external, for example "/etc/hosts" or "./local.xml".
        /// </summary>
        private static readonly string[] PathStrings = { "/", "." };
        /// <summary>
        /// These are matched anywhere in the id, not only at its start, so "a/../b" counts as
        /// external.
        /// </summary>
        private static readonly string[] PathUpStrings = { "../", "..\\" };

        /// <summary>
        /// Optional leading backslashes, then one to three letters and a colon. "C:\boot.ini"
        /// matches, and so does any three-letter scheme such as "urn:x"; "mailto:x" does not.
        /// </summary>
        private static readonly Regex WindowsFilePattern = new Regex(@"^[\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);

        /// <summary>
        /// Matches an ENTITY declaration, including a parameter entity with "%", that uses the
        /// SYSTEM or PUBLIC keyword. The lazy tail stops each match at the first following '&gt;'.
        /// </summary>
        private static readonly Regex ExternalEntityPattern =
            new Regex(@"(?:(<!ENTITY(\s+)(?:%\s+)?[a-zA-Z0-f.-]+(\s+)(SYSTEM|PUBLIC)(\s+)(.*?)>))", RegexOptions.Compiled);

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        /// <summary>
        /// The parser is handled only as object, and these reflectors read its internal parsing
        /// state, XML body and entity info.
        /// </summary>
        private readonly IXmlTextReaderImplReflector _xmlTextReaderImplReflector;
        private readonly IDtdEntityInfoReflector _dtdReflector;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public string Id => "xxe";
        /// <summary>
        /// Changed only by Configure, so until Configure runs it holds the enum's default value.
        /// </summary>
        public ProtectionMode Mode { get; private set; }

        public XXEProtectRule(
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IXmlTextReaderImplReflector xmlTextReaderImplReflector,
            IDtdEntityInfoReflector dtdReflector,
            IHttpUtility httpUtility,
            IProtectDataSanitizer protectDataSanitizer)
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
        /// Reads the mode from the "protect.rules.xxe.mode" setting for this rule id. Call it
        /// before relying on any event handler.
        /// </summary>
        public void Configure() => Mode = _ruleModeEvaluator.GetMode("protect.rules.xxe.mode", Id);

        /// <summary>
        /// OFF turns all three event handlers into no-ops, although OnDtdParseStart and
        /// OnDtdParseEnd still validate their argument counts first.
        /// </summary>
        private bool ShouldXmlEventBeIgnored() => Mode == ProtectionMode.OFF;

        /// <summary>
        /// Runs on parser reads and acts only on two parser states. Every other parsing function is
        /// ignored.
        /// </summary>
        public void OnXmlRead(object thisObject)
        {
            if (ShouldXmlEventBeIgnored())
            {
                return;
            }
            var parseFunction = _xmlTextReaderImplReflector.GetParsingFunction(thisObject);
            switch (parseFunction)
            {
                case ParsingFunction.ChildDocumentParsingFunc:
                {
                    var nextParseFunc = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                    var remainingPendingSibling = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                    // A child-document function followed by an XML declaration fragment with
                    // nothing pending after it marks the start of a document.
                    if (nextParseFunc == ParsingFunction.XmlDeclarationFragment
                        && remainingPendingSibling == ParsingFunction.Empty)
                    {
                        XmlStartDoc(thisObject);
                    }

                    break;
                }

                case ParsingFunction.DocAttributesFragment:
                {
                    var nextParseFunc = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                    var remainingPendingSibling = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                    // The same pending pair under a doc-attributes fragment marks the end of a
                    // document and triggers reporting.
                    if (nextParseFunc == ParsingFunction.XmlDeclarationFragment
                        && remainingPendingSibling == ParsingFunction.Empty)
                    {
                        XmlEndDoc(thisObject);
                    }

                    break;
                }
            }
        }

        private void XmlStartDoc(object thisObject)
        {
            Logger.Trace(() => $"XXEProtectRule - XmlStartDoc START this:{thisObject.GetHashCode()}");
            // Outside a request, ProtectContext may be null. No XmlContext is created then, and
            // OnDtdParseEnd returns early for the whole document.
            var threadData = _threadDataContainer.ThreadData;
            if (threadData.ProtectContext != null)
            {
                // Replaces any earlier context, so flags and resolved entities from a previous
                // document on this thread do not carry over.
                threadData.ProtectContext.XmlContext = new XmlContext();
            }
        }

        /// <summary>
        /// The argument order is publicId, systemId, baseUri, entityName, as the trace below shows.
        /// The length check runs before the mode check, so a wrong count throws even when the rule
        /// is OFF.
        /// </summary>
        public void OnDtdParseStart(object thisObject, object[] paramArray)
        {
            if (paramArray.Length != 4)
            {
                throw new ArgumentException($"{paramArray} must have 4 values.", "paramArray");
            }
            if (ShouldXmlEventBeIgnored())
            {
                return;
            }

            // Outside blocking mode nothing is done here, and detection is left to OnDtdParseEnd
            // and XmlEndDoc.
            if (!ProtectHelper.IsInBlockingMode(this))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;

            if (threadData.ProtectContext != null)
            {
                var protectContext = threadData.ProtectContext;
                // Covers a DTD push seen without a preceding document start, so BlockXxeAttack
                // still has a context to report into.
                if (protectContext.XmlContext == null)
                {
                    protectContext.XmlContext = new XmlContext();
                }
            }

            var systemId = paramArray[1] as string;
            if (systemId == null)
            {
                return;
            }

            //Null and empty systemIds don't identify an entity resource.
            //Returning early also means that this isn't a setting we need to report to TeamServer.
            if (string.IsNullOrEmpty(systemId))
            {
                return;
            }

            //This is a legacy behavior change.
            //[baseUri] (paramArray[2]) was often a null value, making tests with its contents impossible.
            //It proved unnecessary and was removed as one of the conditions for returning and not reporting.
            var entityName = paramArray[3] as string;
            if (entityName == null)
            {
                return;
            }

            //Null and empty entity names don't identify an entity resource.
            //Returning early also means that this isn't a setting we need to report to TeamServer.
            if (string.IsNullOrEmpty(entityName))
            {
                return;
            }

            // Only an entity whose system id is classed as external is blocked. Local or
            // schema-like ids fall through and are parsed normally.
            bool isExternal = IsExternalEntityId(systemId);

            Logger.Trace(() => $"PushExternalEntityOrSubset isExternal:{isExternal} publicId:{paramArray[0]}, systemId:{paramArray[1]}, baseUri:{paramArray[2]}, entityName:{paramArray[3]}");
            if (!isExternal)
            {
                return;
            }

            // The stack is captured before the exclusion check because exclusions are matched
            // against it as well as the request.
            var attackStackTrace = _stackTraceProvider.GenerateProtectStackTrace();

            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, attackStackTrace))
            {
                return;
            }

            // The public id may be null, since the cast yields null for a non-string.
            var entity = new EntityWrapper(paramArray[0] as string, systemId);
            BlockXxeAttack(thisObject, attackStackTrace, entity);
        }

        /// <summary>
        /// paramArray[0] is the parser's entity object and retObject is the resolution result,
        /// either a bool or, when isAsync is true, a Task&lt;bool&gt;.
        /// </summary>
        public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
        {            
            if (paramArray.Length != 1)
            {
                throw new ArgumentException($"paramArray is an unexpected size.");
            }

            if (ShouldXmlEventBeIgnored())
            {
                return;
            }

            var entityObject = paramArray[0];
            if (entityObject == null)
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            // Needs an XmlContext from XmlStartDoc or OnDtdParseStart, so entities resolved
            // outside a tracked request are ignored.
            if (threadData.ProtectContext?.XmlContext == null)
            {
                return;
            }

            EntityWrapper entity = _dtdReflector.GetEntity(entityObject);

            // Entities without a system id are neither recorded nor classified.
            if (entity?.SystemId == null)
            {
                return;
            }

            bool entityResolvedSuccessfully = false;

            // The calling thread waits until the task finishes. A faulted or canceled task, or a
            // retObject that is not a Task<bool>, leaves the result false.
            if (isAsync)
            {
                Task<bool> task = retObject as Task<bool>;
                if (task != null)
                {
                    using (var waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset))
                    {
                        try
                        {
                            // The continuation signals the handle whatever the task status, so
                            // WaitOne cannot wait on a task that ends without completing.
                            task.ContinueWith(result => 
                            {
                                switch (result.Status)
                                {
                                    case TaskStatus.RanToCompletion:
                                        entityResolvedSuccessfully = result.Result;
                                        break;
                                    default:
                                        break;
                                }

                                waitHandle.Set();

                                return task;
                            });
                            waitHandle.WaitOne();
                        }
                        finally { waitHandle?.Dispose(); }
                    }
                }
            }
            else
            {
                // On the synchronous path retObject must be a boxed bool, or the cast throws
                // InvalidCastException.
                entityResolvedSuccessfully = (bool)retObject;                
            }

            var xmlContext = threadData.ProtectContext.XmlContext;

            if (entityResolvedSuccessfully)
            {
                // Resolved entities are kept whether local or external and later appear in the
                // report's EntitiesResolved.
                xmlContext.ResolvedEntities.Add(entity);
            }

            var isExternal = IsExternalEntityId(entity.SystemId);
            if (isExternal)
            {
                // An external id marks the document as attacked even when resolution failed, which
                // makes XmlEndDoc report it as Ineffective.
                xmlContext.Attacked = true;
            }

            //This might be odd. We prepare for a 'full' attack, but return if the resource isn't resolved, or is local.
            //This satisfies a handful of tests in the legacy PHP rule related to pushing the InputDTM and ProtectContext.
            //As an example when a remote resource is declared, but not resolved, benign user-input (API path, querystring) would show up as suspicious.
            if (!(entityResolvedSuccessfully && isExternal))
            {
                return;
            }

            xmlContext.EffectiveAttack = true;
            Logger.Trace($"OnDtdParseEnd thisObject:{thisObject.GetHashCode()} parsed:{entityResolvedSuccessfully}, isExternal:{isExternal}, publicId:{entity.PublicId}, systemId:{entity.SystemId}");
        }

        /// <summary>
        /// The prolog is reported as a confirmed attack of unknown input type. Effective is false
        /// on the blocking path and follows EffectiveAttack at document end.
        /// </summary>
        private static UserInputDTM CreateXxeInput(bool attackEffective) =>
            new UserInputDTM
            {
                Applicable = true,
                ConfirmedAttack = true,
                Effective = attackEffective,
                Time = DateTime.UtcNow,
                Type = UserInputType.UNKNOWN,
                Name = "XML Prolog"
            };

        /// <summary>
        /// EntitiesResolved is read from the current thread's XmlContext and is null when there is
        /// none.
        /// </summary>
        private XxeDetailsDTM CreateXxeDetails(string xml, List<DeclaredEntity> declaredEntities) =>
            new XxeDetailsDTM
            {
                DeclaredEntities = declaredEntities,
                EntitiesResolved = _threadDataContainer.ThreadData.ProtectContext?.XmlContext?.GetResolvedEntities(),
                Xml = xml
            };

        /// <summary>
        /// Records the entity, reports a Blocked sample, and sets AttackReported so XmlEndDoc does
        /// not report the document again. The exception is thrown even without an XmlContext, and
        /// then no sample is recorded.
        /// </summary>
        private void BlockXxeAttack(object thisObject, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
            EntityWrapper entity)
        {
            var xmlContext = _threadDataContainer.ThreadData.ProtectContext != null
                ? _threadDataContainer.ThreadData.ProtectContext.XmlContext
                : null;
            if (xmlContext != null)
            {
                if (!xmlContext.ResolvedEntities.Contains(entity))
                {
                    xmlContext.ResolvedEntities.Add(entity);
                }

                var xmlBody = _xmlTextReaderImplReflector.GetXmlBody(thisObject);

                var declaredEntities = ScanXmlForDeclaredEntities(xmlBody);
                var userInput = CreateXxeInput(false);

                var xxeDetails = CreateXxeDetails(xmlBody, declaredEntities);

                ReportXxeAttack(userInput, xxeDetails, stack, RuleAttackResult.Blocked);
                if (xmlContext != null)
                {
                    xmlContext.AttackReported = true;
                }
            }

            throw new AttackBlockedException(Id);
        }

        /// <summary>
        /// Returns the character span of each matching declaration, with End exclusive. For
        /// "&lt;!DOCTYPE r [&lt;!ENTITY x SYSTEM \"a\"&gt;]&gt;" this gives one entry with Start 13
        /// and End 35. Null or empty input gives an empty list.
        /// </summary>
        public List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
        {
            var declaredEntities = new List<DeclaredEntity>();
            if (string.IsNullOrEmpty(xml))
            {
                return declaredEntities;
            }

            var matches = ExternalEntityPattern.Matches(xml);

            for (var matchCount = 0; matchCount < matches.Count; matchCount++)
            {
                Match match = matches[matchCount];
                DeclaredEntity declaredEntity = new DeclaredEntity
                {
                    Start = match.Index,
                    End = match.Index + match.Length,
                };
                declaredEntities.Add(declaredEntity);
            }

            return declaredEntities;
        }

        /// <summary>
        /// Runs at document end. It always drops XmlContext, except when an exclusion matches, so
        /// the next document on the thread starts clean.
        /// </summary>
        private void XmlEndDoc(object thisObject)
        {
            Logger.Trace(() => $"XXEProtectRule - XmlEndDoc END this:{thisObject.GetHashCode()}");

            var ProtectContext = _threadDataContainer.ThreadData.ProtectContext;
            if (!((ProtectContext != null ? ProtectContext.XmlContext : null) != null))
            {
                return;
            }

            // The blocking path has already reported this document, so it is only cleared.
            if (ProtectContext.XmlContext.AttackReported)
            {
                ProtectContext.XmlContext = null;
                return;
            }

            // In blocking mode, samples are recorded only by BlockXxeAttack, so the context is
            // cleared without scanning.
            if (ProtectHelper.IsInBlockingMode(this))
            {
                ProtectContext.XmlContext = null;
                return;
            }

            // The body is scanned and reported here when an external entity was flagged during
            // resolution. Reporting also requires at least one declared SYSTEM/PUBLIC entity in
            // the body.
            if (ProtectContext.XmlContext.Attacked)
            {
                string xmlBody = _xmlTextReaderImplReflector.GetXmlBody(thisObject);

                var declaredEntities = ScanXmlForDeclaredEntities(xmlBody);
                if (declaredEntities.Count > 0)
                {
                    var threadData = _threadDataContainer.ThreadData;
                    var attackStackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                    // An excluded request returns here without recording a sample.
                    if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity,
                        attackStackTrace))
                    {
                        return;
                    }

                    var userInput = CreateXxeInput(ProtectContext.XmlContext.EffectiveAttack);
                    var xxeReport = CreateXxeDetails(xmlBody, declaredEntities);

                    // An effective attack is reported as Exploited and anything else as Ineffective.
                    // Blocked is produced only by BlockXxeAttack.
                    RuleAttackResult attackResult = userInput.Effective ? RuleAttackResult.Exploited : RuleAttackResult.Ineffective;
                    ReportXxeAttack(userInput, xxeReport, attackStackTrace, attackResult);
                }
            }

            ProtectContext.XmlContext = null;
        }

        public bool IsExternalEntityId(string systemId)
        {
            string systemIdUnEscaped = _httpUtility.UrlDecode(systemId);

            var systemString = systemIdUnEscaped;

            if (systemString.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase) ||
                systemString.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase) ||
                systemString.EndsWith(".ent", StringComparison.OrdinalIgnoreCase))
            {
                if (!ContainsSuspiciousChars(systemString))
                {
                    return false;
                }
            }

            if (systemString.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                systemString.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
                systemString.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                systemString.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase) ||
                systemString.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ||
                systemString.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            for (var i = 0; i < PathStrings.Length; i++)
            {
                if (systemString.StartsWith(PathStrings[i]))
                {
                    return true;
                }
            }

            for (var i = 0; i < PathUpStrings.Length; i++)
            {
                if (systemString.Contains(PathUpStrings[i]))
                {
                    return true;
                }
            }

            return WindowsFilePattern.IsMatch(systemString);
        }

        /// <summary>
        /// A query or fragment marker keeps a .dtd, .xsd or .ent id from being excused as a plain
        /// schema reference.
        /// </summary>
        private bool ContainsSuspiciousChars(string systemId) => systemId.Contains("#") || systemId.Contains("?");

        /// <summary>
        /// The details are sanitized, serialized to JSON and embedded as raw JSON. Only a Blocked
        /// result sets the sample's Blocked flag, and the sample's timestamp is the input's
        /// creation time.
        /// </summary>
        private void ReportXxeAttack(UserInputDTM userInput, XxeDetailsDTM injection, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, RuleAttackResult attackResult)
        {
            var ruleSample = new ProtectRuleSampleDTM
            {
                Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = attackResult == RuleAttackResult.Blocked,
                Stack = stack,
                Input = userInput,
                Timestamp = new ProtectRuleSampleTimestamp(userInput.Time)
            };

            // Builds the request info from the current thread's data, so it must run on the thread
            // handling the request.
            _sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, ruleSample, attackResult, true);
        }
    }
}
