/*
 * Detects and reports XML external entity attacks from hooks on the XML text reader. OnXmlRead
 * opens a per-thread XmlContext when the reader's three parsing-function values match one pattern,
 * and closes it through XmlEndDoc when they match another. In between, the DTD hooks record
 * entities and attack flags in that context. In blocking mode the DTD start hooks report and throw
 * when they see an external id. Otherwise XmlEndDoc reports what was collected, together with the
 * entity declarations found in the document. Every reporting path first returns early if the
 * current stack matches a code exclusion.
 */
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace LanlaTra.Plugins.Rasp.Rules.Xxe
{
	public class XXERaspRule : RaspRule
	{
		public const string ruleId = "xxe";
		private static XmlTextReaderImplReflector _xmlTextReaderImplReflector = new XmlTextReaderImplReflector();
		private static IDtdEntityInfoReflector _dtdReflector = new IDtdEntityInfoReflector();
		private static SchemaEntityClr2Reflector _schemaEntityReflector = new SchemaEntityClr2Reflector();
		/// <summary>
		/// Each thread has its own context, so a document's start, DTD and end callbacks share
		/// state only when they run on the same thread. XmlStartDoc or either DTD start hook
		/// creates it, and XmlEndDoc sets it back to null.
		/// </summary>
		[ThreadStatic]
		private static XmlContext _xmlContext;
		private static Regex EXTERNAL_ENTITY_PATTERN = new Regex(
			"(?:(<!ENTITY(\\s+)(?:%\\s+)?[a-zA-Z0-f.-]+(\\s+)(SYSTEM|PUBLIC)(\\s+)(.*?)>))",
			RegexOptions.Compiled);
		private static string[] PATH_STRS = new string[] { "/", "." };
		private static string[] PATH_UP_STRS = new string[] { "../", "..\\" };
		/// <summary>
		/// Matches ids that begin with one to three letters and a colon, optionally after leading
		/// backslashes. 'C:\x' and '\\c:x' match, and so does 'abc:x'.
		/// </summary>
		private static Regex WINDOWS_FILE_PATTERN = new Regex(@"^[\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);
		public override string Id
		{
			get
			{
				return ruleId;
			}
		}

		private static bool ShouldXmlEventBeIgnored()
		{
			if (RaspManager.Instance == null) { return true; }

			// Since the sinks instrument GC finalizers, and they call XmlReader.Read() in events, and .Read() can be instrumented;
			// we need to watch here since finalizers on sinks _can_ run in the middle of one of our hooks:
			if (RaspManager.Instance.SinksDisabled) { return true; }

			return false;
		}

		/// <summary>
		/// Function is called from instrumented File sinks; we likely do NOT have a sink associated
		/// with this event; meaning, the stack trace will give all the relevant code that is potentially doing the attack.
		/// </summary>
		public void OnXmlRead(object thisObject)
		{
			if (XXERaspRule.ShouldXmlEventBeIgnored()) { return; }
			if (thisObject == null) { return; }

			// Only two combinations of the three values are acted on, and every other read is
			// ignored. The reflector returns 0 when it could not initialize, and 0 matches neither
			// branch.
			int parsingFunction = XXERaspRule._xmlTextReaderImplReflector.GetParsingFunction(thisObject);
			if (parsingFunction == 4)
			{
				int nextPstate = XXERaspRule._xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
				int nextNextPstate = XXERaspRule._xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
				if (nextPstate == 5 && nextNextPstate == 0)
				{
					XmlStartDoc(thisObject);
					return;
				}
			}
			else if (parsingFunction == 7)
			{
				int nextPstate = XXERaspRule._xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
				int nextNextPstate = XXERaspRule._xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
				if (nextPstate == 5 && nextNextPstate == 0)
				{
					XmlEndDoc(thisObject);
					return;
				}
			}
		}

		private static void XmlStartDoc(object thisObject)
		{
			Logging.Log(LoggingLevel.DEBUG, () => string.Format(
				"XXERaspRule - XmlStartDoc START this:{0}", thisObject.GetHashCode()));

			// Replaces any context left on this thread by an earlier document, discarding its
			// flags and entities.
			XXERaspRule._xmlContext = new XmlContext();
		}

		/// <summary>
		/// Function is called from instrumented XmlTextReaderImpl DTD methods; we definitly have a sink associated
		/// with this event; meaning, the stack trace will give us the line of code that will generate
		/// the attack/alert.
		/// </summary>
		/// <param name="thisObject">instance object</param>
		/// <param name="paramArray">The parameters of the call, 'wsb' variable contains detailed attack information.</param>
		public void OnDtdParseStart(object thisObject, object[] paramArray)
		{
			if (XXERaspRule.ShouldXmlEventBeIgnored()) { return; }
			// This hook acts only in blocking mode. In other modes, external entities are recorded
			// later by OnDtdParseEnd.
			if (RaspManager.Instance == null || RaspManager.Instance.IsRuleBlocking(this) == false) { return; }

			// Parameters are read by position, as labelled in the debug message below: 0 is the
			// public id, 1 the system id, 2 the base URI and 3 the entity name.
			if (paramArray == null || paramArray.Length < 4) { return; }

			if (XXERaspRule._xmlContext == null)
			{
				XXERaspRule._xmlContext = new XmlContext();
			}
			
			string systemId = paramArray[1] as string;
			if (string.IsNullOrEmpty(systemId)) { return; }

			string entityName = paramArray[3] as string;
			if (string.IsNullOrEmpty(entityName)) { return; }

			bool isExternal = XXERaspRule.IsExternalEntityId(systemId);

			Logging.Log(LoggingLevel.DEBUG, () => string.Format(
				"PushExternalEntityOrSubset isExternal:{4} publicId:{0}, systemId:{1}, baseUri:{2}, entityName:{3}",
				paramArray[0], paramArray[1], paramArray[2], paramArray[3], isExternal));

			// At the DTD parse stage, we do not know if the external entity is malicious/can resolve,
			// we must check for attack by what URI is being resolved:
			if (isExternal == false) { return; }

			List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();

			if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, XXERaspRule.ruleId, stack))
			{
				return;
			}

			EntityWrapper entity = new EntityWrapper(paramArray[0] as string, systemId);
			XXERaspRule.BlockXxeAttack(thisObject, stack, entity);
		}

		/// <summary>
		/// Records the entity and reports the attack as Blocked with Effective false. It then sets
		/// AttackReported so XmlEndDoc does not report a second time, and throws to abort parsing.
		/// </summary>
		private static void BlockXxeAttack(object thisObject, List<ProtectionRuleSampleStackTraceElement> stack, EntityWrapper entity)
		{
			XXERaspRule._xmlContext.ResolvedEntities.Add(entity);

			string xml = XXERaspRule._xmlTextReaderImplReflector.GetXmlBody(thisObject);
			List<DeclaredEntity> declaredEntities = XXERaspRule.ScanXmlForDeclaredEntities(xml);

			XXERaspRule.ReportXxeAttack(XXERaspRule.CreateXxeDetails(xml, declaredEntities, false), stack, RuleAttackResult.Blocked);
			XXERaspRule._xmlContext.AttackReported = true;
			// The exception unwinds out of the instrumented parser call. AttackReported is already
			// set, so if XmlEndDoc still runs it only clears the context.
			throw new AttackBlockedException(XXERaspRule.ruleId);
		}

		/// <summary>
		/// Unlike OnDtdParseStart, this hook runs in every mode. In blocking mode it throws;
		/// otherwise it marks the entity as an effective attack for XmlEndDoc to report.
		/// </summary>
		public void OnDtdParseStartClr2(object thisObject, object[] paramArray)
		{
			if (XXERaspRule.ShouldXmlEventBeIgnored()) { return; }

			if (XXERaspRule._xmlContext == null)
			{
				XXERaspRule._xmlContext = new XmlContext();
			}

			if (paramArray == null || paramArray.Length < 1 || paramArray[0] == null) { return; }

			// Returns early when the reader has no resolver. If the reflector failed to
			// initialize, IsResolverNull returns false, so checking continues.
			bool resolverIsNull = XXERaspRule._xmlTextReaderImplReflector.IsResolverNull(thisObject);
			if (resolverIsNull == true) { return; }

			object schemaEntity = paramArray[0];
			var entityWrapper = XXERaspRule._schemaEntityReflector.GetEntity(schemaEntity);
			if (entityWrapper == null) { return; }

			bool isExternal = XXERaspRule.IsExternalEntityId(entityWrapper.SystemId);

			Logging.Log(LoggingLevel.DEBUG, () => string.Format(
				"XXERaspRule CLR2 DTD - systemId:{0} isExternal:{1}",
				entityWrapper.SystemId, isExternal));

			if (isExternal == false) { return; }

			if (RaspManager.Instance.IsRuleBlocking(this))
			{
				List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();

				if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, XXERaspRule.ruleId, stack))
				{
					return;
				}

				XXERaspRule.BlockXxeAttack(thisObject, stack, entityWrapper);
				return;
			}

			// In non-blocking mode the attack is marked effective outright, with no resolution
			// result to check. XmlEndDoc then reports AttackSuccess if it finds declared entities.
			XXERaspRule._xmlContext.ResolvedEntities.Add(entityWrapper);
			XXERaspRule._xmlContext.Attacked = true;
			XXERaspRule._xmlContext.EffectiveAttack = true;
		}

		private static XxeDetailsDTM CreateXxeDetails(string xml, List<DeclaredEntity> declaredEntities, bool attackEffective)
		{
			// The whole document goes into the input sample as a confirmed XML body attack.
			// Effective decides between AttackSuccess and NoAttack in XmlEndDoc.
			UserInputDTM input = new UserInputDTM()
			{
				Applicable = true,
				ConfirmedAttack = true,
				DocumentType = UserInputDocumentType.XML,
				Effective = attackEffective,
				Time = DateTime.UtcNow,
				Type = UserInputType.XML_BODY,
				Name = "xml",
				Value = xml
			};

			XxeDetailsDTM details = new XxeDetailsDTM()
			{
				DeclaredEntities = declaredEntities,
				EntitiesResolved = XXERaspRule._xmlContext.GetResolvedEntities(),
				Input = input,
				Xml = xml
			};
			
			return details;
		}

		/// <summary>
		/// Returns character offsets of each declaration, with End exclusive: a 30-character match
		/// at index 10 gives Start 10 and End 40. Null or empty input gives an empty list.
		/// </summary>
		public static List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
		{
			List<DeclaredEntity> entities = new List<DeclaredEntity>();

			if (string.IsNullOrEmpty(xml))
				return entities;

			MatchCollection matches = EXTERNAL_ENTITY_PATTERN.Matches(xml);

			for (int i = 0; i < matches.Count; i++)
			{
				Match match = matches[i];
				DeclaredEntity entity = new DeclaredEntity();
				entity.Start = match.Index;
				entity.End = match.Index + match.Length;
				entities.Add(entity);
			}

			return entities;
		}

		public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
		{
			if (XXERaspRule.ShouldXmlEventBeIgnored()) { return; }

			if (paramArray == null || paramArray.Length < 1)
			{
				return; 
			}

			var entity = paramArray[0];
			if (entity == null) { return; }

			if (XXERaspRule._xmlContext == null){ return; }

			// Returns null when the DTD reflector could not find both properties, and then nothing
			// is recorded.
			EntityWrapper entityWrapper = _dtdReflector.GetEntity(entity);
			if (entityWrapper == null) { return; }
			bool entityResolvedSuccessfully = false;

			// Async hooks return a task, whose bool result the task helper reads with false as the
			// default. Without a factory, the hook returns before any flag is set.
			if (isAsync)
			{
				if (RaspManager.Instance.DataStructureFactory == null) { return; }
				var helper = RaspManager.Instance.DataStructureFactory.GetTaskHelper();
				if (helper != null)
				{
					entityResolvedSuccessfully = helper.GetBoolResult(retObject, false);
				}
			}
			else
			{
				entityResolvedSuccessfully = (bool)retObject;
			}

			if (entityResolvedSuccessfully == true)
			{
                XXERaspRule._xmlContext.ResolvedEntities.Add(entityWrapper);
			}
			
			bool isExternal = XXERaspRule.IsExternalEntityId(entityWrapper.SystemId);
			if (isExternal == true)
			{
				XXERaspRule._xmlContext.Attacked = true;
			}

			if (entityResolvedSuccessfully == true && isExternal == true)
			{
				XXERaspRule._xmlContext.EffectiveAttack = true;
			}

			Logging.Log(LoggingLevel.DEBUG, () => string.Format("OnDtdParseEnd thisObject:{0} parsed:{1}, isExternal:{2}, publicId:{3}, systemId:{4}",
				thisObject.GetHashCode(), entityResolvedSuccessfully, isExternal, entityWrapper.PublicId, entityWrapper.SystemId));
		}

		private void XmlEndDoc(object thisObject)
		{
			Logging.Log(LoggingLevel.DEBUG, () => string.Format(
				"XXERaspRule - XmlEndDoc END this:{0}", thisObject.GetHashCode()));

			if (XXERaspRule._xmlContext == null)
			{
				return;
			}

			XmlContext context = XXERaspRule._xmlContext;
			if (context.AttackReported == true)
			{
				// This case should only happen if OnDtdParseStart throws attack, and we pop the stack
				// early...and we are immediately called from instrumented 'XmlTextReaderImpl.ParseDocument'
				XXERaspRule._xmlContext = null;
				return;
			}

			// In blocking mode, reporting happens only at DTD start, so the end-of-document report
			// is skipped and the context is cleared.
			if (RaspManager.Instance.IsRuleBlocking(this))
			{
				XXERaspRule._xmlContext = null;
				return;
			}

			// No attack, return:
			if (context.Attacked == false) 
			{
				XXERaspRule._xmlContext = null;
				return; 
			}

			// A report is made only if the document text still holds an ENTITY declaration. An
			// empty body, such as one from a buffer that was already reset, ends here without a
			// report.
			string xml = XXERaspRule._xmlTextReaderImplReflector.GetXmlBody(thisObject);
			List<DeclaredEntity> declaredEntities = XXERaspRule.ScanXmlForDeclaredEntities(xml);
			if (declaredEntities == null || declaredEntities.Count <= 0)
			{
				XXERaspRule._xmlContext = null;
				return;
			}
			
			List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();

			if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, XXERaspRule.ruleId, stack))
			{
				return;
			}

			XxeDetailsDTM xxeDetails = XXERaspRule.CreateXxeDetails(xml, declaredEntities, context.EffectiveAttack);
			// An external entity that was declared but never resolved is still reported, as
			// NoAttack.
			RuleAttackResult result = xxeDetails.Input.Effective ? RuleAttackResult.AttackSuccess : RuleAttackResult.NoAttack;
			XXERaspRule.ReportXxeAttack(xxeDetails, stack, result);
			XXERaspRule._xmlContext = null;
		}

		/// <summary>
		/// Assumes a non-null id. Any http(s) id counts, whatever it ends in; any id starting
		/// with '/' or '.' or containing a parent step counts as a path.
		/// </summary>
		public static bool IsExternalEntityId(string systemId)
		{
			if (systemId.StartsWith("http:", StringComparison.OrdinalIgnoreCase)) { return true; }
			if (systemId.StartsWith("https:", StringComparison.OrdinalIgnoreCase)) { return true; }
			if (systemId.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) { return true; }
			if (systemId.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase)) { return true; }
			if (systemId.StartsWith("jar:", StringComparison.OrdinalIgnoreCase)) { return true; }
			if (systemId.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase)) { return true; }

			// Ids such as '/etc/x', './x' or '.x' count as paths by their first character. Parent
			// steps are searched anywhere, so 'a/../b' counts, while 'a/b' falls through to the
			// drive-prefix check.
			for (int i = 0; i < PATH_STRS.Length; i++)
			{
				if (systemId.StartsWith(PATH_STRS[i]))
				{
					return true;
				}
			}

			for (int i = 0; i < PATH_UP_STRS.Length; i++)
			{
				if (systemId.Contains(PATH_UP_STRS[i]))
				{
					return true;
				}
			}

			return WINDOWS_FILE_PATTERN.IsMatch(systemId);
		}

		private static void ReportXxeAttack(XxeDetailsDTM injection, List<ProtectionRuleSampleStackTraceElement> stack, RuleAttackResult attackResult)
		{
			RaspRuleSampleDTM sample = new RaspRuleSampleDTM();
			// The details are serialized once and embedded as raw JSON, so they are not escaped
			// again as a string.
			sample.Details = new JRaw(JsonUtil.SerializeObject(injection));
			sample.Blocked = attackResult == RuleAttackResult.Blocked ? true : false;
			sample.Stack = stack;
			sample.Input = injection.Input;
			sample.Timestamp = new RaspRuleSampleTimestamp(injection.Input.Time);

			RaspManager.Instance.SampleRecorder.RecordSample(ruleId, sample, attackResult, true);
		}
		
		public override bool AppliesToInputType(UserInputType inputType)
		{
			// XXERaspRule does not use this method, it has its own custom hooking on Xml Parser (not Input type)
			return false;
		}

		public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
		{
			// XXERaspRule does not use this method, it has its own custom hooking on Xml Parser (not Input type)
			return null;
		}
	}
}
