/*
 * Reads private state of a reader object through reflection: its current, next and next-next
 * parsing-function values, whether its resolver is null, and the text held in its parsing-state
 * character buffer. Each public getter first calls InitializeIfNeeded, which resolves the type,
 * fields and property under a lock. If any lookup fails the flag stays false and the getters fall
 * back to an empty string, 0 or false.
 */
using System;
using System.Linq;
using System.Reflection;
using DalteNo.Logs;

namespace LanlaTra.Protect.Rules.Xxe
{
	// Helps to get particular methods or values by using reflection
	public class XmlTextReaderImplReflector
	{
		// Because it is done once and the flag @isInitialize does not see
		// other threads immediately, there may be several threads trying
		// to execute Initialize() at the same time, this approach will
		// be faster than using the 'lock' for each request
		private volatile bool _initialized = false;
		private readonly object _initLock = new Object();
		private FieldInfo _parsingStateField;
		private FieldInfo _parsingState_CharsField;
		private FieldInfo _parsingState_CharsUsed;
		private FieldInfo _parsingFunctionField;
		private FieldInfo _nextParsingFunctionField;
		private FieldInfo _nextNextParsingFunctionField;
		private PropertyInfo _isResolverNullProp;
		/// <summary>
		/// After a failed Initialize the flag stays false, so later calls run Initialize again;
		/// this flag keeps those repeats from logging again.
		/// </summary>
		private bool _errorLogged;

		public string GetXmlBody(object xmlTextReaderImpl)
		{
			InitializeIfNeeded(xmlTextReaderImpl);

			var retVal = string.Empty;
			if (!_initialized)
			{
				return retVal;
			}

			// This object carries the chars buffer and charsUsed count read below.
			var parsingState = _parsingStateField.GetValue(xmlTextReaderImpl);
			if (parsingState == null)
			{
				return retVal;
			}

			var charsObj = _parsingState_CharsField.GetValue(parsingState);
			var charsUsedObj = _parsingState_CharsUsed.GetValue(parsingState);
			if (charsObj == null && charsUsedObj != null)
			{
				return retVal;
			}

			var charArray = charsObj as char[];
			var charsUsedValue = (int) charsUsedObj;

			if (charArray == null)
			{
				return retVal;
			}

			// A non-empty buffer is cut to its used length, e.g. a 4096-char array with charsUsed
			// 120 yields a 120-char string.
			if (charArray.Length == 0)
			{
				return retVal;
			}

			// The chars array may be longer than the used chars
			return new string(charArray, 0, charsUsedValue);
		}

		private void InitializeIfNeeded(object xmlTextReaderImpl)
		{
			if (!_initialized)
			{
				lock (_initLock)
				{
					if (!_initialized)
					{
						// The first instance seen decides the runtime type, and so the fields that
						// are cached and then read from every later instance.
						Initialize(xmlTextReaderImpl);
					}
				}
			}
		}

		private void Initialize(object xmlTextReaderImpl)
		{
			var tReaderType = xmlTextReaderImpl.GetType();

			Type parsingStateType = null;
			// Scans every type in the reader's assembly; if several are named ParsingState, the
			// last one found is kept.
			var allTypes = tReaderType.Assembly.GetTypes();
			for (int i = 0; i < allTypes.Length; i++)
			{
				if (allTypes[i].Name == "ParsingState")
				{
					parsingStateType = allTypes[i];
				}
			}

			if (parsingStateType == null)
			{
				LogInitError("Failed to find 'ParsingState' type in System.Xml assembly.");
				return;
			}

			// Either spelling is accepted; GetSingleField returns whichever one exists on the
			// type.
			_parsingStateField = GetSingleField(tReaderType, BindingFlags.Instance | BindingFlags.NonPublic, "ps", "_ps");
			if (_parsingStateField == null)
			{
				LogInitError("Failed to find 'ps' or '_ps' fields on XmlTextReaderImpl type.");
				return;
			}

			_parsingState_CharsField = parsingStateType.GetField("chars", BindingFlags.Instance | BindingFlags.NonPublic);
			if (_parsingState_CharsField == null)
			{
				LogInitError("Failed to find 'chars' field on ParsingState type.");
				return;
			}

			_parsingState_CharsUsed = parsingStateType.GetField("charsUsed", BindingFlags.Instance | BindingFlags.NonPublic);
			if (_parsingState_CharsUsed == null)
			{
				LogInitError("Failed to find 'charsUsed' field on ParsingState type.");
				return;
			}

			_parsingFunctionField = GetSingleField(tReaderType, BindingFlags.Instance | BindingFlags.NonPublic, "parsingFunction", "_parsingFunction");
			if (_parsingFunctionField == null)
			{
				LogInitError("Failed to find 'parsingFunction' or '_parsingFunction' fields on XmlTextReaderImpl type.");
				return;
			}

			_nextParsingFunctionField = GetSingleField(tReaderType,
								BindingFlags.Instance | BindingFlags.NonPublic, new []{"nextParsingFunction", "_nextParsingFunction"});
			if (_nextParsingFunctionField == null)
			{
				LogInitError("Failed to find 'nextParsingFunction' or '_nextParsingFunction' fields on XmlTextReaderImpl type.");
				return;
			}

			_nextNextParsingFunctionField = GetSingleField(tReaderType, BindingFlags.Instance | BindingFlags.NonPublic, new []{"nextNextParsingFunction", "_nextNextParsingFunction"});
			if (_nextNextParsingFunctionField == null)
			{
				LogInitError("Failed to find 'nextNextParsingFunction' or '_nextNextParsingFunction' fields on XmlTextReaderImpl type.");
				return;
			}

			// Looked up as a non-public instance property rather than a field, and read later with
			// no index arguments.
			_isResolverNullProp = tReaderType.GetProperty("IsResolverNull", BindingFlags.Instance | BindingFlags.NonPublic);
			if (_isResolverNullProp == null)
			{
				LogInitError("Failed to find 'IsResolverNull' field on XmlTextReaderImpl type");
				return;
			}

			// Set only after every lookup has succeeded, so the getters can use all cached members
			// without null checks.
			_initialized = true;
		}

		/// <summary>
		/// Returns the raw int of the reader's parsing-function enum; OnXmlRead compares it with
		/// fixed values to choose start or end handling.
		/// </summary>
		public int GetParsingFunction(object xmlTextReaderImpl)
		{
			InitializeIfNeeded(xmlTextReaderImpl);
			// Like GetXmlBody, this returns a default value when initialization failed.
			if (!_initialized)
			{
				return default(int);
			}
			var val = _parsingFunctionField.GetValue(xmlTextReaderImpl);

			// The value is an internal enum, so it is unboxed as int
			return (int)val;
		}

		/// <summary>
		/// OnXmlRead acts only when this returns 5 and GetNextNextParsingFunction returns 0.
		/// </summary>
		public int GetNextParsingFunction(object xmlTextReaderImpl)
		{
			InitializeIfNeeded(xmlTextReaderImpl);
			if (!_initialized)
			{
				return default(int);
			}
			var val = _nextParsingFunctionField.GetValue(xmlTextReaderImpl);
			return (int)val;
		}

		public int GetNextNextParsingFunction(object xmlTextReaderImpl)
		{
			InitializeIfNeeded(xmlTextReaderImpl);
			if (!_initialized)
			{
				return default(int);
			}
			var val = _nextNextParsingFunctionField.GetValue(xmlTextReaderImpl);
			return (int)val;
		}

		/// <summary>
		/// On failed initialization this returns false, which OnDtdParseStartClr2 reads as a
		/// resolver being present, so it goes on to check the entity.
		/// </summary>
		public bool IsResolverNull(object xmlTextReaderImpl)
		{
			InitializeIfNeeded(xmlTextReaderImpl);
			if (!_initialized)
			{
				return default(bool);
			}
			return (bool) _isResolverNullProp.GetValue(xmlTextReaderImpl, null);
		}

		/// <summary>
		/// Tries each name and returns the single field found, or null if none exists;
		/// SingleOrDefault throws InvalidOperationException if more than one name resolves.
		/// </summary>
		private static FieldInfo GetSingleField(Type type, BindingFlags bindingFlags, params string[] fieldNames)
		{
			return fieldNames.Select(x => type.GetField(x, bindingFlags)).SingleOrDefault(x => x != null);
		}

		/// <summary>
		/// Only the first message per instance reaches the log; later ones are dropped.
		/// </summary>
		private void LogInitError(string msg)
		{
			if (!_errorLogged)
			{
				Logging.LogError(msg);
				_errorLogged = true;
			}
		}
	}

}
