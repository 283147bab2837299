/*
 * Watches XML reader and DTD parsing events to detect external entity references, then reports
 * them or blocks them according to the configured mode. OnXmlRead reads the reader's
 * parsing-function state: it creates a per-thread XmlContext at document start, and at document
 * end it reports what was seen and clears the context. OnDtdParseStart acts only in blocking mode
 * and throws AttackBlockedException for an external-looking id. OnDtdParseEnd records resolved
 * entities and sets the Attacked and EffectiveAttack flags. All of these share the XmlContext held
 * on the current thread's ProtectContext, and Configure must run first to set Mode.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
	using NLog;
	using System;
	using System.Text.RegularExpressions;
	using Utilities;
	using DalteNo.Logs;
	using DalteNo.TeamServerMessages.ApplicationActivity;
	using DalteNo.TeamServerMessages.Details;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Threading.Tasks;
	using System.Threading;
	using LanlaTra.Product.Protect.Exceptions;
	using DalteNo.TeamServerMessages.AppCreate;
	using DalteNo.Serialization;
	using Newtonsoft.Json.Linq;
	using DalteNo.TeamServerMessages;

	public class XXEProtectRule : IXXEProtectRule, IConfigurableProtectRule
	{
		static readonly ILogger Logger = NLogManager.CreateLogger("XXEProtectRule");

		/// <summary>
		/// A decoded id that starts with either string counts as external, e.g. "/etc/hosts" or
		/// "./local.xml", unless the earlier .dtd/.xsd/.ent exit already returned false.
		/// </summary>
		static readonly string[] PathStrings = new string[] { "/", "." };
		static readonly string[] PathUpStrings = new string[] { "../", "..\\" };
		/// <summary>
		/// Optional leading backslashes, then one to three letters and a colon, so "c:/boot.ini"
		/// and "\\C:\x" both match.
		/// </summary>
		static readonly Regex WindowsFilePattern = new Regex("^[\\\\]*[a-zA-Z]{1,3}:.*", RegexOptions.Compiled);
		/// <summary>
		/// Each match spans one &lt;!ENTITY name SYSTEM|PUBLIC ...&gt; declaration, ending lazily
		/// at the first '&gt;'. Only the match offsets are used, in ScanXmlForDeclaredEntities.
		/// </summary>
		static readonly Regex ExternalEntityPattern = new Regex("(?:(<!ENTITY(\\s+)[a-zA-Z0-f]+(\\s+)(SYSTEM|PUBLIC)(\\s+)(.*?)>))", RegexOptions.Compiled);

		readonly IThreadDataContainer _threadDataContainer;
		readonly IProtectSampleRecorder _sampleRecorder;
		readonly IRuleExclusionManager _ruleExclusionManager;
		readonly LanlaTra.Product.Shared.IStackTraceProvider _stackTraceProvider;
		readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
		readonly IXmlTextReaderImplReflector _xmlTextReaderImplReflector;
		readonly IDtdEntityInfoReflector _dtdReflector;
		readonly IHttpUtility _httpUtility;
		readonly IProtectDataSanitizer _protectDataSanitizer;

		public string Id
		{
			get { return "xxe"; }
		}

		public ProtectionMode Mode { get; private set; }
		
		public XXEProtectRule(IThreadDataContainer threadDataContainer, IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager, LanlaTra.Product.Shared.IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator, IXmlTextReaderImplReflector xmlTextReaderImplReflector, IDtdEntityInfoReflector dtdReflector, IHttpUtility httpUtility, IProtectDataSanitizer protectDataSanitizer)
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

		public void Configure()
		{
			// Until this runs, Mode holds the enum's default value, because the property is
			// otherwise set only here.
			Mode = _ruleModeEvaluator.GetMode("protect.rules.xxe.mode", Id);
		}

		bool ShouldXmlEventBeIgnored()
		{
			// Only OFF turns off XML event handling; every other mode lets the handlers continue.
			return (Mode == ProtectionMode.OFF);
		}

		public void OnXmlRead(object thisObject)
		{
			if (ShouldXmlEventBeIgnored())
				return;

			int parsingFunc = _xmlTextReaderImplReflector.GetParsingFunction(thisObject);

			// Only parsing function 4 or 7, with next function 5 and next-next function 0,
			// triggers start or end handling; every other combination is ignored.
			switch (parsingFunc)
			{
				case 4:
					int nextParsingFunc = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
					int nextNextParsingFunc = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);

					if (nextParsingFunc == 5 && nextNextParsingFunc == 0)
						XmlStartDoc(thisObject);
					break;

				case 7:
					int nextFunc = _xmlTextReaderImplReflector.GetNextParsingFunction(thisObject);
					int nextNextFunc = _xmlTextReaderImplReflector.GetNextNextParsingFunction(thisObject);
					if (nextFunc == 5 && nextNextFunc == 0)
					{
						XmlEndDoc(thisObject);
					}
					break;
			}
		}

		void XmlStartDoc(object thisObject)
		{
			Logger.Trace(() => $"XXEProtectRule - XmlStartDoc START this:{thisObject.GetHashCode()}");

			var threadData = _threadDataContainer.ThreadData;

			// With no ProtectContext nothing is tracked; otherwise any earlier XmlContext on this
			// thread is replaced by a fresh one.
			if (threadData.ProtectContext != null)
				threadData.ProtectContext.XmlContext = new XmlContext();
		}

		public void OnDtdParseStart(object thisObject, object[] paramArray)
		{
			// The argument count is checked before the mode, so a call with the wrong count throws
			// even when the rule is OFF.
			if (paramArray.Length != 4)
				throw new ArgumentException($"{paramArray} must have 4 values.", "paramArray");

			if (ShouldXmlEventBeIgnored())
				return;

			// Outside blocking mode, detection is left to OnDtdParseEnd and XmlEndDoc, which
			// report without throwing.
			if (ProtectHelper.IsInBlockingMode(this) == false)
				return;

			var data = _threadDataContainer.ThreadData;
			var protect = data.ProtectContext;

			// Supplies a context when no document-start event created one, so BlockXxeAttack has
			// somewhere to record the entity.
			if (protect != null && protect.XmlContext == null)
			{
				protect.XmlContext = new XmlContext();
			}

			// The value at index 1 is the one classified; the trace below labels it systemId, and
			// index 0 is passed as the wrapper's first argument.
			var publicId = paramArray[1] as string;

			if (publicId == null || string.IsNullOrEmpty(publicId)) return;

			var entityName = paramArray[3] as string;

			if (entityName == null || string.IsNullOrEmpty(entityName)) return;

			var isExternal = IsExternalEntityId(publicId);

			Logger.Trace(() => $"PushExternalEntityOrSubset isExternal:{isExternal} publicId:{paramArray[0]}, systemId:{paramArray[1]}, baseUri:{paramArray[2]}, entityName:{paramArray[3]}");

			if (isExternal)
			{
				var stack = _stackTraceProvider.GenerateProtectStackTrace();
				// An excluded request returns without blocking, and parsing goes on.
				if (_ruleExclusionManager.IsExcluded(Id, data.Request, data.RequestActivity, stack))
					return;

				var entity = new EntityWrapper(paramArray[0] as string, publicId);
				// BlockXxeAttack always throws, so nothing runs after this call.
				BlockXxeAttack(thisObject, stack, entity);
			}
		}

		public void OnDtdParseEnd(object thisObject, object[] paramArray, object retObject, bool isAsync)
		{
			if (paramArray.Length < 1)
				throw new ArgumentException("paramArray is an unexpected size.");

			if (ShouldXmlEventBeIgnored())
				return;

			var entity = paramArray[0];

			if (entity == null)
				return;

			var threadData = _threadDataContainer.ThreadData;

			var xmlContext = threadData.ProtectContext?.XmlContext;

			if (xmlContext == null)
				return;

			// DTD entities with no SystemId are skipped, so internal entities never affect the
			// flags.
			var entityInfo = _dtdReflector.GetEntity(entity);
			if (entityInfo?.SystemId == null)
				return;

			bool entityResolvedSuccessfully = false;

			Task<bool> task = isAsync ? retObject as Task<bool> : null;
			if (task != null)
			{
				// The continuation runs when the task finishes; WaitOne blocks this thread until
				// it signals. A faulted or canceled task leaves entityResolvedSuccessfully false.
				EventWaitHandle waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
				try
				{
					task.ContinueWith((result) =>
					{
						switch (result.Status)
						{
							case TaskStatus.RanToCompletion:
								entityResolvedSuccessfully = result.Result;
								break;
						}

						waitHandle.Set();

						return task;
					});
					waitHandle.WaitOne();
				}
				finally
				{
					waitHandle?.Dispose();
				}
			}
			else
			{
				entityResolvedSuccessfully = (bool)retObject;
			}

			// The context is read again from the thread data after any wait.
			xmlContext = threadData.ProtectContext.XmlContext;

			if (entityResolvedSuccessfully)
			{
				xmlContext.ResolvedEntities.Add(entityInfo);
			}

			// Attacked needs only an external id, while EffectiveAttack also needs successful
			// resolution. For example, external and resolved sets both flags; external and
			// unresolved sets only Attacked.
			var isExternal = IsExternalEntityId(entityInfo.SystemId);

			if (isExternal)
			{
				xmlContext.Attacked = true;
			}

			if (entityResolvedSuccessfully && isExternal)
			{
				xmlContext.EffectiveAttack = true;
			}

			Logger.Trace(() => $"OnDtdParseEnd thisObject:{thisObject.GetHashCode()} parsed:{entityResolvedSuccessfully}, isExternal:{isExternal}, publicId:{entityInfo.PublicId}, systemId:{entityInfo.SystemId}");
		}

		/// <summary>
		/// Every sample is marked applicable and a confirmed attack; only Effective varies with the
		/// caller.
		/// </summary>
		static UserInputDTM CreateXxeInput(bool attackEffective)
		{
			return new UserInputDTM()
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
		/// EntitiesResolved is null when the thread has no ProtectContext or XmlContext.
		/// </summary>
		XxeDetailsDTM CreateXxeDetails(string xml, List<DeclaredEntity> declaredEntities)
		{
			return new XxeDetailsDTM
			{
				Xml = xml,
				DeclaredEntities = declaredEntities,
				EntitiesResolved = _threadDataContainer.ThreadData.ProtectContext?.XmlContext?.GetResolvedEntities()
			};
		}

		/// <summary>
		/// The entity is added before the details are built, so it appears in EntitiesResolved.
		/// AttackReported keeps XmlEndDoc from sending a second report, and the final throw stops
		/// the parse.
		/// </summary>
		void BlockXxeAttack(object thisObject, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, EntityWrapper entity)
		{
			var protect = _threadDataContainer.ThreadData.ProtectContext;
			var context = protect?.XmlContext;

			if (context != null)
			{
				context.ResolvedEntities.Add(entity);
			}

			var xmlBody = _xmlTextReaderImplReflector.GetXmlBody(thisObject);

			List<DeclaredEntity> declaredEntities = ScanXmlForDeclaredEntities(xmlBody);

			// Effective is false because the parse is stopped before the entity is resolved.
			var input = CreateXxeInput(false);

			XxeDetailsDTM attackDetails = CreateXxeDetails(xmlBody, declaredEntities);

			ReportXxeAttack(input, attackDetails, stack, RuleAttackResult.Blocked);

			if (context != null)
				context.AttackReported = true;

			throw new AttackBlockedException(Id);
		}

		/// <summary>
		/// Null or empty XML returns an empty list. Each match becomes Start = index and End =
		/// index + length, so a declaration at offset 10 of length 40 gives Start 10, End 50.
		/// </summary>
		public List<DeclaredEntity> ScanXmlForDeclaredEntities(string xml)
		{
			List<DeclaredEntity> entityLocations = new List<DeclaredEntity>();

			if (string.IsNullOrEmpty(xml)) return entityLocations;

			var matches = ExternalEntityPattern.Matches(xml);

			for (var matchIndex = 0; matchIndex < matches.Count; matchIndex++)
			{
				var match = matches[matchIndex];
				var entity = new DeclaredEntity
				{
					Start = match.Index,
					End = match.Index + match.Length
				};

				entityLocations.Add(entity);
			}

			return entityLocations;
		}

		void XmlEndDoc(object thisObject)
		{
			Logger.Trace(() => $"XXEProtectRule - XmlEndDoc END this:{thisObject.GetHashCode()}");

			var protect = _threadDataContainer.ThreadData.ProtectContext;

			if (protect?.XmlContext == null)
			{
				return;
			}

			// if we blocked it, we already reported the details, and this is not important for report - which would result in 2 reports for each XML read
			if (protect.XmlContext.AttackReported)
			{
				protect.XmlContext = null;
				return;
			}

			// In blocking mode, any attack was already handled at DTD start, so the context is
			// only cleared.
			if (ProtectHelper.IsInBlockingMode(this))
			{
				protect.XmlContext = null;
				return;
			}

			if (protect.XmlContext.Attacked)
			{
				var xml = _xmlTextReaderImplReflector.GetXmlBody(thisObject);
				List<DeclaredEntity> declaredEntities = ScanXmlForDeclaredEntities(xml);

				// Nothing is reported unless the body text holds at least one external entity
				// declaration, even if Attacked is set.
				if (declaredEntities.Count > 0)
				{
					var stack = _stackTraceProvider.GenerateProtectStackTrace();
					var data = _threadDataContainer.ThreadData;
					if (_ruleExclusionManager.IsExcluded(Id, data.Request, data.RequestActivity, stack))
					{
						return;
					}

					UserInputDTM input = CreateXxeInput(protect.XmlContext.EffectiveAttack);
					var attackDetails = CreateXxeDetails(xml, declaredEntities);
					// An effective attack is reported as NotBlocked; an attempt that never
					// resolved is reported as NoXXEAttackAttempt.
					RuleAttackResult attackResult = input.Effective ? RuleAttackResult.NotBlocked : RuleAttackResult.NoXXEAttackAttempt;

					ReportXxeAttack(input, attackDetails, stack, attackResult);
				}
			}

			protect.XmlContext = null;
		}

		/// <summary>
		/// Systems Ids refer to documents in the external DTD or XSD Schemas location.
		/// http://www.w3schools.com/xml/ref_dtd.asp
		/// http://www.w3schools.com/schema/schema_schema.asp
		/// </summary>
		public bool IsExternalEntityId(string systemId)
		{
			string str = _httpUtility.UrlDecode(systemId);

			if ((str.EndsWith(".dtd", StringComparison.OrdinalIgnoreCase) || str.EndsWith(".xsd", StringComparison.OrdinalIgnoreCase) || str.EndsWith(".ent", StringComparison.OrdinalIgnoreCase)) && !ContainsSuspiciousChars(str))
			{
				return false;
			}

			if (str.StartsWith("http:", StringComparison.OrdinalIgnoreCase) ||
				str.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ||
				str.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
				str.StartsWith("ftp:", StringComparison.OrdinalIgnoreCase) ||
				str.StartsWith("jar:", StringComparison.OrdinalIgnoreCase) ||
				str.StartsWith("gopher:", StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}

			for (int index = 0; index < PathStrings.Length; ++index)
			{
				if (str.StartsWith(PathStrings[index]))
				{
					return true;
				}
			}

			for (int index = 0; index < PathUpStrings.Length; index++)
			{
				if (str.Contains(PathUpStrings[index]))
				{
					return true;
				}
			}

			return WindowsFilePattern.IsMatch(str);
		}

		private bool ContainsSuspiciousChars(string systemId)
		{
			// A '#' or '?' anywhere cancels the .dtd/.xsd/.ent exemption in IsExternalEntityId.
			return systemId.Contains("#") || systemId.Contains("?");
		}

		void ReportXxeAttack(UserInputDTM input, XxeDetailsDTM attackDetails, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, RuleAttackResult attackResult)
		{
			// Details are sanitized, serialized and embedded as raw JSON. Blocked is true only for
			// RuleAttackResult.Blocked.
			var sample = new ProtectRuleSampleDTM
			{
				Details = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(attackDetails))),
				Blocked = (attackResult == RuleAttackResult.Blocked),
				Stack = stack,
				Input = input,
				Timestamp = new ProtectRuleSampleTimestamp(input.Time)
			};

			_sampleRecorder.RecordSample(ProtectInfo.Create(_threadDataContainer.ThreadData), Id, sample, attackResult, reportVulnerability: true);
		}
	}
}
