/*
 * Reads private parser state from an XML text reader through reflection: the buffered document
 * text, three parsing-function values and whether a resolver is set. Every public getter first
 * calls InitializeIfNeeded, which looks up all fields and one property on the first instance's
 * type under a lock. If any lookup fails, the class stays uninitialized and the getters return
 * empty or default values, with the error logged only once. Field names are tried both bare and
 * with a leading underscore.
 */
using System;
using System.Linq;
using System.Reflection;
using DalteNo.Utilities;

namespace LanlaTra.Plugins.Rasp.Rules.Xxe
{
	/// <summary>
	/// Class contains fields on XmlTextReaderImpl that can be reflected for
	/// discovering why the DtdParseStart, or DtdParsEnd, method was called.
	/// This is useful for XXE alerting in Java and CLR; there is not a
	/// mechanism like the 'wsm' stack variable for instrumentation to get
	/// the information.
	/// </summary>
    public class XmlTextReaderImplReflector
    {
		private readonly object _initLock = new object();
		/// <summary>
		/// Volatile so the unlocked check in InitializeIfNeeded reads the value written inside the
		/// lock. It is set only after every lookup succeeds.
		/// </summary>
		private volatile bool _initialized = false;
		private FieldInfo _parsingStateField;
		private FieldInfo _parsingState_CharsField;
		private FieldInfo _parsingState_CharsUsed;
		private FieldInfo _parsingFunctionField;
		private FieldInfo _nextParsingFunctionField;
		private FieldInfo _nextNextParsingFunctionField;
		private PropertyInfo _isResolverNullProp;
		private bool _errorLogged = false;
		
		public string GetXmlBody(object xmlTextReaderImpl)
		{
			this.InitializeIfNeeded(xmlTextReaderImpl);

			// Starts empty so that every failure path below returns an empty string rather than
			// null.
			string xmlBody = string.Empty;
			if (this._initialized == true)
			{
				var psValue = this._parsingStateField.GetValue(xmlTextReaderImpl);
				if (psValue != null)
				{
					object charsValue = this._parsingState_CharsField.GetValue(psValue);
					object usedObject = this._parsingState_CharsUsed.GetValue(psValue);
					if (charsValue == null && usedObject != null)
					{
						// This happens when the reader has alrady been read - the chars have been 'reset'
						// as the previous xml data is, essentially discarded
						return xmlBody;
					}
					
					char[] charValues = charsValue as char[];
					// Only the first charsUsed characters are copied, because the buffer can be
					// larger than its text: a 4096-char buffer with charsUsed 120 yields a
					// 120-char string.
					int index = (int)usedObject;

					if (charValues != null && charValues.Length > 0)
					{
						xmlBody = new string(charValues, 0, index);
					}
				}
			}
			return xmlBody;
		}

		private void InitializeIfNeeded(object xmlTextReaderImpl)
		{
			if (this._initialized == false)
			{
				// The lock makes concurrent first calls run Initialize one at a time. The second
				// check skips it for threads that waited while another thread succeeded.
				lock (this._initLock)
				{
					if (this._initialized == false)
					{
						this.Initialize(xmlTextReaderImpl);
					}
				}
			}
		}

		private void Initialize(object xmlTextReaderImpl)
		{
			const BindingFlags bindings = (BindingFlags.Instance | BindingFlags.NonPublic);
			Type xmlTextReaderType = xmlTextReaderImpl.GetType();
			Type parsingStateType = null;
			// Scans every type in the reader's own assembly for one named ParsingState; if several
			// match, the last one found is kept.
			Type[] types = xmlTextReaderType.Assembly.GetTypes();
			for (int i = 0; i < types.Length; i++)
			{
				if (types[i].Name == "ParsingState")
				{
					parsingStateType = types[i];
				}
			}

			if (parsingStateType == null)
			{
				this.LogInitError("Failed to find 'ParsingState' type in System.Xml assembly.");
				return;
			}

			this._parsingStateField = GetSingleField(xmlTextReaderType, bindings, new string[]{ "ps", "_ps" });
			if (this._parsingStateField == null)
			{
				this.LogInitError("Failed to find 'ps' or '_ps' fields on XmlTextReaderImpl type.");
				return;
			}

			this._parsingState_CharsField = parsingStateType.GetField("chars", bindings);
			if (this._parsingState_CharsField == null)
			{
				this.LogInitError("Failed to find 'chars' field on ParsingState type.");
				return;
			}

			this._parsingState_CharsUsed = parsingStateType.GetField("charsUsed", bindings);
			if (this._parsingState_CharsUsed == null)
			{
				this.LogInitError("Failed to find 'charsUsed' field on ParsingState type.");
				return;
			}

			this._parsingFunctionField = GetSingleField(xmlTextReaderType, bindings, new string[] { "parsingFunction", "_parsingFunction" });
			if (this._parsingFunctionField == null)
			{
				this.LogInitError("Failed to find 'parsingFunction' or '_parsingFunction' fields on XmlTextReaderImpl type.");
				return;
			}

			this._nextParsingFunctionField = GetSingleField(xmlTextReaderType, bindings, new string[] { "nextParsingFunction", "_nextParsingFunction" });
			if (this._nextParsingFunctionField == null)
			{
				this.LogInitError("Failed to find 'nextParsingFunction' or '_nextParsingFunction' fields on XmlTextReaderImpl type.");
				return;
			}

			this._nextNextParsingFunctionField = GetSingleField(xmlTextReaderType, bindings, new string[] { "nextNextParsingFunction", "_nextNextParsingFunction" });
			if (this._nextNextParsingFunctionField == null)
			{
				this.LogInitError("Failed to find 'nextNextParsingFunction' or '_nextNextParsingFunction' fields on XmlTextReaderImpl type.");
				return;
			}

			this._isResolverNullProp = xmlTextReaderType.GetProperty("IsResolverNull", bindings);
			if (this._isResolverNullProp == null)
			{
				this.LogInitError("Failed to find 'IsResolverNull' field on XmlTextReaderImpl type");
				return;
			}

			// Reached only when every lookup above succeeded. Any early return leaves the flag
			// false, so the next getter call retries the whole lookup.
			this._initialized = true;
		}

		/// <summary>
		/// Like GetXmlBody, these getters return a default value when setup failed.
		/// </summary>
		public int GetParsingFunction(object xmlTextReaderImpl)
		{
			this.InitializeIfNeeded(xmlTextReaderImpl);
			if (this._initialized == false)
			{
				return default(int);
			}
			// Unboxing to int works when the field is an int or an int-based enum.
			return (int)this._parsingFunctionField.GetValue(xmlTextReaderImpl);
		}

		public int GetNextParsingFunction(object xmlTextReaderImpl)
		{
			this.InitializeIfNeeded(xmlTextReaderImpl);
			if (this._initialized == false)
			{
				return default(int);
			}
			return (int)this._nextParsingFunctionField.GetValue(xmlTextReaderImpl);
		}

		public int GetNextNextParsingFunction(object xmlTextReaderImpl)
		{
			this.InitializeIfNeeded(xmlTextReaderImpl);
			if (this._initialized == false)
			{
				return default(int);
			}
			return (int)this._nextNextParsingFunctionField.GetValue(xmlTextReaderImpl);
		}

		public bool IsResolverNull(object xmlTextReaderImpl)
		{
			this.InitializeIfNeeded(xmlTextReaderImpl);
			if (this._initialized == false)
			{
				return default(bool);
			}
			// This is a property, unlike the fields above, so GetValue takes a null index
			// argument.
			return (bool)this._isResolverNullProp.GetValue(xmlTextReaderImpl, null);
		}

		private static FieldInfo GetSingleField(Type type, BindingFlags bindingFlags, params string[] fieldNames)
		{
			// Tries each name and keeps the one that exists, returning null when none does.
			// SingleOrDefault throws InvalidOperationException if more than one of the names is
			// present.
			FieldInfo foundField = fieldNames.Select(x => type.GetField(x, bindingFlags)).SingleOrDefault(x => x != null);
			return foundField;
		}

		private void LogInitError(string msg)
		{
			if (this._errorLogged == false)
			{
				Logging.LogError(msg);
				this._errorLogged = true;
			}
		}
    }
}
