/*
 * Reads private parsing state from a System.Xml text reader object through reflection and returns
 * it as plain values: the buffered characters, three parsing-function fields and the
 * IsResolverNull property. Every public getter first calls InitializeIfNeeded, which resolves and
 * caches all reflection handles once, from the runtime type of the object passed in. If any handle
 * is missing, initialization stops, only the first error is logged, and the getters return an
 * empty string, zero or false instead of throwing. Field names are tried with and without a
 * leading underscore, so either name is accepted.
 */
namespace LanlaTra.Product.Protect.Rules.Xxe
{
    using System;
    using System.Linq;
    using System.Reflection;
    using DalteNo.Logs;
    using NLog;

    public class XmlTextReaderImplReflector : IXmlTextReaderImplReflector
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(XmlTextReaderImplReflector));

        /// <summary>
        /// Guards Initialize so that threads calling at the same time resolve the handles only
        /// once.
        /// </summary>
        private readonly object _initLock = new object();

        /// <summary>
        /// Volatile so that the unlocked check in InitializeIfNeeded sees the value written at the
        /// end of Initialize. It is set only after every handle is found, so a partial failure
        /// leaves it false and the next call retries.
        /// </summary>
        private volatile bool _initialized = false;
        private FieldInfo _parsingStateField;
        private FieldInfo _parsingState_CharsField;
        private FieldInfo _parsingState_CharsUsed;
        private FieldInfo _parsingFunctionField;
        private FieldInfo _nextParsingFunctionField;
        private FieldInfo _nextNextParsingFunctionField;
        private PropertyInfo _isResolverNullProp;

        /// <summary>
        /// Set after the first failure message, so repeated failed initializations log only once.
        /// </summary>
        private bool _errorLogged = false;

        public string GetXmlBody(object xmlTextReaderImpl)
        {
            this.InitializeIfNeeded(xmlTextReaderImpl);

            string value = string.Empty;
            if (!_initialized)
            {
                return value;
            }

            // The ps field holds a ParsingState instance, and chars and charsUsed are read from
            // that instance rather than from the reader.
            var parsingState = _parsingStateField.GetValue(xmlTextReaderImpl);
            if (parsingState == null)
            {
                return value;
            }

            var chars = _parsingState_CharsField.GetValue(parsingState);
            var chars_used = _parsingState_CharsUsed.GetValue(parsingState);

            // This is very unlikely to ever be the case, but 
            // just to be careful, only return the string if
            // both values are not null. 
            if (chars != null && chars_used != null)
            {
                var charAry = chars as char[];
                var charsUsed = (int) chars_used;
                if (charAry != null && charAry.Length > 0)
                {
                    // Only the first charsUsed characters are copied; a 10-element buffer with
                    // charsUsed 6 yields a 6-character string.
                    return new string(charAry, 0, charsUsed);
                }
            }

            return value;
        }

        /// <summary>
        /// The outer check skips the lock once initialized. The inner check stops a thread that
        /// waited on the lock from running Initialize again.
        /// </summary>
        private void InitializeIfNeeded(object xmlTextReaderImpl)
        {
            if (!_initialized)
            {
                lock (_initLock)
                {
                    if (!_initialized)
                    {
                        this.Initialize(xmlTextReaderImpl);
                    }
                }
            }
        }

        private void Initialize(object xmlTextReaderImpl)
        {
            var xmlTextReaderImplType = xmlTextReaderImpl.GetType();

            Type parsingStateType = null;
            // Scans every type in the reader's assembly by simple name; if several types share the
            // name, the last one found is kept.
            var types = xmlTextReaderImplType.Assembly.GetTypes();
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

            this._parsingStateField = GetSingleField(xmlTextReaderImplType, BindingFlags.Instance | BindingFlags.NonPublic, "ps", "_ps");
            if (_parsingStateField == null)
            {
                this.LogInitError("Failed to find 'ps' or '_ps' fields on XmlTextReaderImpl type.");
                return;
            }

            this._parsingState_CharsField = parsingStateType.GetField("chars", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_parsingState_CharsField == null)
            {
                this.LogInitError("Failed to find 'chars' field on ParsingState type.");
                return;
            }

            this._parsingState_CharsUsed = parsingStateType.GetField("charsUsed", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_parsingState_CharsUsed == null)
            {
                this.LogInitError("Failed to find 'charsUsed' field on ParsingState type.");
                return;
            }

            this._parsingFunctionField = GetSingleField(xmlTextReaderImplType, BindingFlags.Instance | BindingFlags.NonPublic, "parsingFunction", "_parsingFunction");
            if (_parsingFunctionField == null)
            {
                LogInitError("Failed to find 'parsingFunction' or '_parsingFunction' fields on XmlTextReaderImpl type.");
                return;
            }

            this._nextParsingFunctionField = GetSingleField(xmlTextReaderImplType, BindingFlags.Instance | BindingFlags.NonPublic, "nextParsingFunction", "_nextParsingFunction");
            if (_nextParsingFunctionField == null)
            {
                LogInitError("Failed to find 'nextParsingFunction' or '_nextParsingFunction' fields on XmlTextReaderImpl type.");
                return;
            }

            this._nextNextParsingFunctionField = GetSingleField(xmlTextReaderImplType, BindingFlags.Instance | BindingFlags.NonPublic, "nextNextParsingFunction", "_nextNextParsingFunction");
            if (_nextNextParsingFunctionField == null)
            {
                LogInitError("Failed to find 'nextNextParsingFunction' or '_nextNextParsingFunction' fields on XmlTextReaderImpl type.");
                return;
            }

            // IsResolverNull is a non-public property, not a field, so it is read later with
            // GetValue and no index arguments.
            this._isResolverNullProp = xmlTextReaderImplType.GetProperty("IsResolverNull", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_isResolverNullProp  == null)
            {
                LogInitError("Failed to find 'IsResolverNull' field on XmlTextReaderImpl type");
                return;
            }

            // Reached only when every lookup succeeded; any earlier return leaves the getters on
            // their default-value path.
            _initialized = true;
        }

        public int GetParsingFunction(object xmlTextReaderImpl)
        {
            this.InitializeIfNeeded(xmlTextReaderImpl);
            // Like GetXmlBody, this returns a default value when initialization failed. The boxed
            // value is cast to int, so the field must hold an int-based value.
            if (!_initialized)
            {
                return default(int);
            }
            return (int)this._parsingFunctionField.GetValue(xmlTextReaderImpl);
        }

        public int GetNextParsingFunction(object xmlTextReaderImpl)
        {
            this.InitializeIfNeeded(xmlTextReaderImpl);
            if (!_initialized)
            {
                return default(int);
            }
            return (int)this._nextParsingFunctionField.GetValue(xmlTextReaderImpl);
        }

        public int GetNextNextParsingFunction(object xmlTextReaderImpl)
        {
            this.InitializeIfNeeded(xmlTextReaderImpl);
            if (!_initialized)
            {
                return default(int);
            }
            return (int)this._nextNextParsingFunctionField.GetValue(xmlTextReaderImpl);
        }

        public bool IsResolverNull(object xmlTextReaderImpl)
        {
            this.InitializeIfNeeded(xmlTextReaderImpl);
            if (!_initialized)
            {
                return default(bool);
            }
            // The property value is unboxed to bool, so the property must return a bool.
            return (bool)this._isResolverNullProp.GetValue(xmlTextReaderImpl, null);
        }

        /// <summary>
        /// Looks up each candidate name and returns the one that exists. No match gives null, which
        /// Initialize treats as failure; more than one match makes SingleOrDefault throw
        /// InvalidOperationException.
        /// </summary>
        private static FieldInfo GetSingleField(Type type, BindingFlags bindingFlags, params string[] fieldNames)
        {
            var fields = fieldNames.Select(x => type.GetField(x, bindingFlags));
            return fields.SingleOrDefault(x => x != null);
        }

        /// <summary>
        /// The flag is written only from Initialize, which runs under _initLock.
        /// </summary>
        private void LogInitError(string msg)
        {
            if (!this._errorLogged)
            {
                Logger.Error(msg);
                _errorLogged = true;
            }
        }
    }
}
