using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Time;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Exclusions;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Protect.Rules.Xxe
{
    /// <summary>
    /// Rule that detects and protects against XXE attacks using insecure XML parsers.
    /// </summary>
    public class XXEProtectRule : IConfigurableProtectRule
    {
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        public const string RuleId = "xxe";

        public string Id { get { return RuleId; } }

        /// <summary>
        /// One context per thread, so the hooks for a single parse must run on the thread that
        /// created the reader. Each hook replaces, fills or clears this field rather than passing
        /// it along.
        /// </summary>
        [ThreadStatic]
        private static XmlContext _xmlContext;

        private static readonly XmlTextReaderImplReflector _xmlTextReaderImplReflector = new XmlTextReaderImplReflector();
        private static readonly IDtdEntityInfoReflector _dtdEntityInfoReflector = new IDtdEntityInfoReflector();
        private static readonly SchemaEntityClr2Reflector _schemaEntityClr2Reflector = new SchemaEntityClr2Reflector();

        /// <summary>
        /// This matches only entity declarations with a SYSTEM or PUBLIC source. The lazy (.*?)
        /// stops at the first '&gt;', so each declaration is matched on its own.
        /// </summary>
        private static Regex _declEntityRegex = new Regex("(?:(<!ENTITY(\\s+)[a-zA-Z0-f]+(\\s+)(SYSTEM|PUBLIC)(\\s+)(.*?)>))", RegexOptions.Compiled);

        public XXEProtectRule(IRequestContext requestContext,
                              IProtectSampleRecorder sampleRecorder,
                              IExclusionManager exclusionManager,
                              IStackTraceProvider stackTraceProvider,
                              IProtectRuleModeEvaluator ruleModeEvaluator) 
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            // The rule starts OFF, so every hook returns early until Configure sets a mode.
            Mode = ProtectionMode.OFF;
        }

        public ProtectionMode Mode { get; private set; }

        public void Configure(IConfiguration config, AppCreationSettings appSettings)
        {
            this.Mode = _ruleModeEvaluator.GetMode(config, "protect.rules.xxe.mode", this.Id, appSettings: appSettings);
        }

        //Detect XXE at XmlReader creation
        public void OnXmlRead(object thisObject)
        {
            // The mode check comes before any reflection, so a disabled rule adds no parse cost.
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }
            if (thisObject == null)
            {
                return;
            }
            var parsingFunction = _xmlTextReaderImplReflector.GetParsingFunction(thisObject);

            switch (parsingFunction)
            {
                case ParsingFunction.Text:
                    //No <?xml header
                    //If first parsing function is Text and next is START TAG here is a rogue '<' bracket.
                    //This represents a malformed XML document.
                    var nextFunction = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                    var nextNextFunction = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                    // A fresh context is started only for the sequence Text, StartTag, None. Other
                    // sequences keep whatever context the thread already holds.
                    if (nextFunction == ParsingFunction.StartTag && nextNextFunction == ParsingFunction.None)  //Malformed XML case
                    {
                        OnStartDocument(thisObject);
                    }
                    break;
                case ParsingFunction.XmlDeclaration:
                    //With <?xml header
                    //If first parsing function is XmlDeclaration and next is START TAG we have a valid XML document.
                    var nextFunction2 = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
                    var nextNextFunction2 = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
                    // With a declaration and a single root tag, the context gathered on this
                    // thread is reported and then dropped.
                    if (nextFunction2 == ParsingFunction.StartTag)  //single, root tag case
                    {
                        // There is a scenario where this tag is multiple start tags, that scenario is not covered.
                        if (nextNextFunction2 == ParsingFunction.None)
                        {
                            OnEndDocument(thisObject);
                        }
                    }
                    break;

            }
        }

        private static void OnStartDocument(object thisObject)
        {
            Logging.LogVerbose(() => $"XXEProtectRule - XmlStartDoc START this:{thisObject.GetHashCode()}");
            // This replaces any earlier context, so leftover entities from a previous document are
            // discarded.
            _xmlContext = new XmlContext();
        }


        /// <summary>
        /// Patch new EntityResolver in .NET framework 3.5
        /// </summary>
        /// <param name="thisObject">Instance of XmlTextReader calling the method.</param>
        /// <param name="paramArray">Args passed.</param>
        public void OnDtdParseStart(object thisObject, object[] paramArray)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }
            // This hook acts only in blocking mode. In other modes, entities are recorded later by
            // OnDtdParseEnd.
            if (!ProtectHelper.IsInBlockingMode(this))
            {
                return;
            }
            // Indices 0 to 3 are read below as publicId, systemId, baseUri and entityName, so
            // fewer than four arguments are ignored.
            if (paramArray == null || paramArray.Length < 4)
            {
                return;
            }
            if (_xmlContext == null)
            {
                _xmlContext = new XmlContext();
            }
            // string publicId, string systemId, string baseUri, string entityName, object /(ref) IDtdParserProxy/ parser, object /(ref) IDtdEntityInfo/ entity, out string/IDtdParserProxy/resultBaseUri
            var systemId = paramArray[1] as string;
            if (string.IsNullOrEmpty(systemId))
            {
                return;
            }
            // Calls without an entity name are skipped, so only named entities are checked.
            if (string.IsNullOrEmpty(paramArray[3] as string))
            {
                return;
            }
            var isExternal = IsExternalEntityId(systemId);

            Logging.LogVerbose(() => $"PushExternalEntityOrSubset isExternal:{isExternal} publicId:{paramArray[0]}, systemId:{paramArray[1]}, baseUri:{paramArray[2]}, entityName:{paramArray[3]}");

            if (isExternal)
            {
                var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                // The exclusion lookup runs only when code exclusions exist. This avoids matching
                // the stack trace for nothing.
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                    _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stackTrace))
                {
                    return;
                }

                var entity = new EntityWrapper(paramArray[0] as string, systemId);
                ReportDtdParseStart(thisObject, stackTrace, entity);
            }
        }

        private void ReportDtdParseStart(object thisObject, List<ProtectionRuleSampleStackTraceElement> stackTrace, EntityWrapper entity)
        {
            // This relies on a non-null context. Both callers create one before they get here.
            var entities = _xmlContext.ResolvedEntities;
            entities.Add(entity);
            var xmlAsString = _xmlTextReaderImplReflector.GetXmlBody(thisObject);
            var declaredEntities = ScanXmlForDeclaredEntities(xmlAsString);
            var details = ConstructXxeDetails(xmlAsString, declaredEntities, isEffective: false);
            ReportAttack(details, stackTrace, RuleAttackResult.Blocked);
            // This is set before the throw so that OnEndDocument does not report the same attack a
            // second time.
            _xmlContext.AttackReported = true;
            // Bail on the whole parse immediately due to possible resource issues. 
            throw new AttackBlockedException(RuleId);
        }

        public void OnDtdParseStartClr2(object thisObject, object[] paramArray)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }

            if(_xmlContext == null)
            {
                _xmlContext = new XmlContext();
            }

            // Will only be called with params IDtdEntityInfo entity, string baseUri
            if (paramArray == null || paramArray.Length < 1 || paramArray[0] == null) 
            {
                return;
            }

            // If there is no resolver, the external entity cannot be fetched, so nothing is
            // recorded.
            var resolverNull = _xmlTextReaderImplReflector.IsResolverNull(thisObject);
            if (resolverNull)
            {
                return;
            }

            var entityObject = paramArray[0];
            var entity = _schemaEntityClr2Reflector.GetEntity(entityObject);
            if (entity == null)
            {
                return;
            }

            var isExternal = IsExternalEntityId(entity.SystemId);

            Logging.LogVerbose(() => $"XXEProtectRule CLR2 DTD - systemId:{entity.SystemId} isExternal:{isExternal}");
            
            if (isExternal)
            {
                // In blocking mode the parse is stopped here. Otherwise the entity is only
                // recorded, and OnEndDocument reports it as exploited.
                if(ProtectHelper.IsInBlockingMode(this))
                {
                    var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                    if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                        _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stackTrace))
                    {
                        return;
                    }
                    ReportDtdParseStart(thisObject, stackTrace, entity);
                    return;
                }
                // An entity seen here is treated as both attempted and effective, unlike
                // OnDtdParseEnd, where it becomes effective only once parsed.
                _xmlContext.ResolvedEntities.Add(entity);
                _xmlContext.Attacked = true;
                _xmlContext.EffectiveAttack = true;
            }
        }

        /// <summary>
        /// Scans an Xml input and extracts all the inline declared entitites.
        /// They will have the following format:
        /// <pattern for="ENTITY">(<!ENTITY(\s+)[a-zA-Z0-f]+(\s+)(SYSTEM|PUBLIC)(\s+)(.*?)>)</pattern>
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
        {
            var declaredEntities = new List<DeclaredEntity>();
            if (string.IsNullOrEmpty(xml))
            {
                return declaredEntities;
            }
            var matches = _declEntityRegex.Matches(xml);
            for (var i = 0; i < matches.Count; ++i)
            {
                var match = matches[i];
                var declaredEntity = new DeclaredEntity();
                declaredEntity.Start = match.Index;
                declaredEntity.End = match.Index + match.Length;
                declaredEntities.Add(declaredEntity);
            }
            return declaredEntities;
        }

        // DTD ENTITY resolver
        public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
        {
            if (this.Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (paramArray == null || paramArray.Length < 1)
            {
                return;
            }
            var xmlEntity = paramArray[0];
            if (xmlEntity == null) 
            {
                return;
            }

            // Without a context from an earlier hook there is nothing to record against, so
            // resolution results are ignored.
            if(_xmlContext == null)
            {
                return;
            }

            var entity = _dtdEntityInfoReflector.GetEntity(xmlEntity);
            if (entity == null)
            {
                return;
            }

            bool parsed;
            if (isAsync)
            {
                // The async path waits for the task. A return value that is not a Task<bool>
                // counts as not parsed.
                parsed = retObject is Task<bool> task ? task.GetAwaiter().GetResult() : false;
            }
            else
            {
                // The sync path casts directly, so a null or non-bool return value throws here.
                parsed = (bool)retObject;
            }

            // Only entities that actually parsed are listed as resolved. An external id alone
            // marks the document as attacked.
            if (parsed)
            {
                _xmlContext.ResolvedEntities.Add(entity);
            }
            
            var isExternal = IsExternalEntityId(entity.SystemId);

            if (isExternal)
            {
                _xmlContext.Attacked = true;
            }

            // Both operands are plain bools, so & gives the same result as &&. An attack is
            // effective only when an external entity also parsed.
            if (parsed & isExternal)
            {
                _xmlContext.EffectiveAttack = true;
            }

            Logging.LogVerbose(() => $"OnDtdParseEnd thisObject:{thisObject.GetHashCode()} parsed:{parsed}, isExternal:{isExternal}, publicId:{entity.PublicId}, systemId:{entity.SystemId}");
        }

        /// <summary>
        /// Reports an observed or exploited attack for the current XML document and clears the context.
        /// </summary>
        /// <param name="thisObject"></param>
        private void OnEndDocument(object thisObject)
        {
            Logging.LogVerbose(() => $"XXEProtectRule - XmlEndDoc END this:{thisObject.GetHashCode()}");

            if (_xmlContext is null)
            {
                return;
            }

            //If the attack has been reported already don't report it again.
            if (_xmlContext.AttackReported)
            {
                _xmlContext = null;
                return;
            }

            // In blocking mode any external entity was already handled at DTD start, so the
            // context is simply discarded.
            if(ProtectHelper.IsInBlockingMode(this))
            {
                _xmlContext = null;
                return;
            }

            // The entity was resolved successfully in DTD parse, or
            // at least attempted to be resolved, reporting now.
            if (_xmlContext.Attacked)
            {
                var xmlAsString = _xmlTextReaderImplReflector.GetXmlBody(thisObject);
                var declaredEntities = ScanXmlForDeclaredEntities(xmlAsString);
                // The report is made only if the document body shows at least one SYSTEM/PUBLIC
                // declaration. An attacked flag with no visible declaration is cleared without a
                // report.
                if (declaredEntities != null && declaredEntities.Count > 0)
                {
                    var stackTrace = _stackTraceProvider.GenerateProtectStackTrace();
                    if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                        _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, RuleId, stackTrace))
                    {
                        // This returns before the context is cleared below.
                        return;
                    }

                    var details = ConstructXxeDetails(xmlAsString, declaredEntities, _xmlContext.EffectiveAttack);

                    // The result is Exploited when an external entity actually resolved, and
                    // Observed when it was only attempted.
                    var result = details.Input.Effective ? RuleAttackResult.Exploited : RuleAttackResult.Observed;

                    ReportAttack(details, stackTrace, result);
                }
            }

            _xmlContext = null;
        }

        /// <summary>
        /// Determines if an id --%PUBLIC%, or systemId, is external to the source XML file.
        /// The following schemes cause an external entity:
        /// Schemes: http, https, file, ftp, jar, gopher and any unix or windows file system path, 
        /// Arguably http/https is actually internal when referencing the same host as the source xml file.
        /// </summary>
        /// <param name="systemId"></param>
        /// <returns></returns>
        public static bool IsExternalEntityId(string systemId)
        {
            if (IsExternalSystemId(systemId))
            {
                return true;
            }

            if (systemId.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ||
                systemId.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (var prefix in _prefixes)
            {
                // Any absolute or relative path counts, e.g. "/etc/x" or "./a.dtd".
                if (systemId.StartsWith(prefix))
                {
                    return true;
                }
            }

            foreach (var fwd  in _fwds)
            {
                // Parent-directory steps anywhere in the id, e.g. "target/dtd/../file1.dtd", count
                // as external.
                if(systemId.Contains(fwd))
                {
                    return true;
                }
            }

            // This last check catches drive-style ids such as "C:\x.dtd" that none of the earlier
            // checks matched.
            return _isWindowsDrive.IsMatch(systemId);
        }

        private static bool IsExternalSystemId(string systemId)
        {
            // Any http or https id counts as external here. Other schemes are left to the checks
            // that follow.
            return systemId.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
                   systemId.StartsWith("https:", StringComparison.OrdinalIgnoreCase);
        }

        private void ReportAttack(XxeDetailsDTM details, List<ProtectionRuleSampleStackTraceElement> stackTrace, RuleAttackResult result)
        {
            var sample = new ProtectRuleSampleDTM
            {
                Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(details)),
                Blocked = result == RuleAttackResult.Blocked,
                Stack = stackTrace,
                Input = details.Input,
                Timestamp = new ProtectRuleSampleTimestamp(details.Input.Time)
            };
            // The sample is recorded against the current request, and its Blocked flag follows the
            // result passed in.
            _sampleRecorder.RecordSample(_requestContext.Current, RuleId, sample, result, true);
        }

        private static XxeDetailsDTM ConstructXxeDetails(string xml, List<DeclaredEntity> declaredEntities, bool isEffective)
        {
            var input = new UserInputDTM
            {
                Applicable = true,
                ConfirmedAttack = true,
                DocumentType = UserInputDocumentType.XML,
                Effective = isEffective,
                Time = DateTime.UtcNow,
                Type = UserInputType.XML_VALUE,
                Name = "xml",
                Value = xml
            };

            return new XxeDetailsDTM
            {
                DeclaredEntities = declaredEntities,
                EntitiesResolved = _xmlContext.GetResolvedEntities(),
                Input = input,
                Xml = xml
            };
        }


        // The Regex ^[\\\\]*[a-zA-Z]{1,3}: assumes the publicId is generally correct
        // a local path will start with \ or \\ and have the following X characters from [a-zA-Z]{1,3} follwed by a ':'
        // it will not handle http{s}:, as these are covered above.
        private static Regex _isWindowsDrive = new Regex("^[\\\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);

        // referer://../
        private static string[] _prefixes = { "/", "." };

        // target/dtd/../file1.dtd
        private static string[] _fwds = { "../", @"..\" };

    }
}
