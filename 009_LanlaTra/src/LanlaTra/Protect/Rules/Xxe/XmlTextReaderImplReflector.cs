namespace LanlaTra.Protect.Rules.Xxe
{
    using System;
    using System.Linq;
    using System.Reflection;
    using DalteNo.Logs;

    /// <summary>
    /// Reflector to invoke private methods on the XmlTextReaderImpl class inside System.Xml.
    /// </summary>
    public class XmlTextReaderImplReflector
    {
        /// <summary>
        /// Volatile so the unlocked check in Initialize sees the flag only after the other fields
        /// have been assigned.
        /// </summary>
        private volatile bool initializedCorrectly;
        private FieldInfo psField;
        private FieldInfo charsField;
        private FieldInfo charsUsedField;
        private FieldInfo parsingFunctionField;
        private FieldInfo nextParsingFunctionField;
        private FieldInfo nextNextParsingFunctionField;
        private PropertyInfo isResolverNullProperty;
        /// <summary>
        /// Not synchronized, so concurrent failures may log more than once; the message set is also
        /// shared, so only the first failure of any kind is logged.
        /// </summary>
        private bool loggedOnce;
        private readonly object syncLock = new object();

        /// <summary>
        /// Tries each candidate name and returns the single match, or null if none exists; if more
        /// than one name matched, SingleOrDefault would throw instead.
        /// </summary>
        private static FieldInfo GetField(Type type, BindingFlags bindingFlags, params string[] fieldNames) =>
            (from fieldName in fieldNames select type.GetField(fieldName, bindingFlags))
                                                 .SingleOrDefault(fieldInfo => fieldInfo != null);

        /// <summary>
        /// Uses reflection to get the internal body of the current xml stream.
        /// NOTE: This method is only guaranteed to work while inside a callback from a parse function.
        /// It will return inaccurate data (and throw no exceptions) if called outside the context of a callback.
        /// </summary>
        /// <param name="xmlTextReaderImpl">The xml text reader impl.</param>
        /// <returns>The xml body as read so far by the XmlTextReader</returns>
        public string GetXmlBody(object xmlTextReaderImpl)
        {
            // Runs the lookup on every call until it succeeds, so a failed lookup is retried on
            // each later call.
            this.Initialize(xmlTextReaderImpl);

            string xml = string.Empty;

            if (this.initializedCorrectly)
            {
                FieldInfo psField = this.psField;
                // If initialization failed, the result stays string.Empty rather than null.
                object parsingState = psField.GetValue(xmlTextReaderImpl);

                if (parsingState != null)
                {
                    FieldInfo charsField = this.charsField;
                    FieldInfo charsUsedField = this.charsUsedField;

                    object chars = charsField.GetValue(parsingState);
                    object charsUsed = charsUsedField.GetValue(parsingState);

                    if (chars is char[] && charsUsed != null)
                    {
                        char[] charsArray = (char[])chars;
                        // The unboxing cast throws if charsUsed is not an int.
                        int charsUsedInt = (int)charsUsed;

                        // An empty buffer yields string.Empty; a charsUsed larger than the buffer
                        // makes the string constructor throw.
                        if (charsArray.Length > 0)
                        {
                            // Copies only the used prefix, e.g. a 4096-char buffer with charsUsed
                            // 120 gives a 120-char string.
                            xml = new string(charsArray, 0, charsUsedInt);
                        }
                    }
                }
            }

            return xml;
        }

        /// <summary>
        /// Initializes the reflection properties, if they havent been previously initialized
        /// </summary>
        /// <param name="xmlTextReaderImpl">The XmlTextReaderImpl object to inspect</param>
        private void Initialize(object xmlTextReaderImpl)
        {
            if (!this.initializedCorrectly)
            {
                // Double-checked locking: only one thread runs DoInitialize at a time, and threads
                // that arrive after success skip the lock.
                lock (this.syncLock)
                {
                    if (!this.initializedCorrectly)
                    {
                        this.DoInitialize(xmlTextReaderImpl);
                    }
                }
            }
        }

        private void DoInitialize(object xmlTextReaderImpl)
        {
            Type type = xmlTextReaderImpl.GetType();
            Type parsingStateType = null;

            // Scans the whole assembly of the reader's runtime type; if several types share this
            // name, the last one found wins.
            foreach (Type internalType in type.Assembly.GetTypes())
            {
                if (internalType.Name == "ParsingState")
                {
                    parsingStateType = internalType;
                }
            }

            if (parsingStateType == null)
            {
                this.LogOnce("Failed to find 'ParsingState' type in System.Xml assembly.");
                // Each early return leaves initializedCorrectly false, though fields found before
                // the failure stay assigned.
                return;
            }

            // Two spellings are tried because the private field name differs between System.Xml
            // builds.
            this.psField = GetField(type, BindingFlags.Instance | BindingFlags.NonPublic, "ps", "_ps");
            if (this.psField == null)
            {
                this.LogOnce("Failed to find 'ps' or '_ps' fields on XmlTextReaderImpl type.");
                return;
            }

            this.charsField = parsingStateType.GetField("chars", BindingFlags.NonPublic | BindingFlags.Instance);
            if (this.charsField == null)
            {
                this.LogOnce("Failed to find 'chars' field on ParsingState type.");
                return;
            }

            this.charsUsedField = parsingStateType.GetField("charsUsed", BindingFlags.NonPublic | BindingFlags.Instance);
            if (this.charsUsedField == null)
            {
                this.LogOnce("Failed to find 'charsUsed' field on ParsingState type.");
                return;
            }

            this.parsingFunctionField = GetField(type, BindingFlags.Instance | BindingFlags.NonPublic, "parsingFunction", "_parsingFunction");

            if (this.parsingFunctionField == null)
            {
                this.LogOnce("Failed to find 'parsingFunction' or '_parsingFunction' fields on XmlTextReaderImpl type.");
                return;
            }

            this.nextParsingFunctionField = GetField(type, BindingFlags.Instance | BindingFlags.NonPublic, "nextParsingFunction", "_nextParsingFunction");

            if (this.nextParsingFunctionField == null)
            {
                this.LogOnce("Failed to find 'nextParsingFunction' or '_nextParsingFunction' fields on XmlTextReaderImpl type.");
                return;
            }

            this.nextNextParsingFunctionField = GetField(type, BindingFlags.Instance | BindingFlags.NonPublic, "nextNextParsingFunction", "_nextNextParsingFunction");

            if (this.nextNextParsingFunctionField == null)
            {
                this.LogOnce("Failed to find 'nextNextParsingFunction' or '_nextNextParsingFunction' fields on XmlTextReaderImpl type.");
                return;
            }

            this.isResolverNullProperty = type.GetProperty("IsResolverNull", BindingFlags.Instance | BindingFlags.NonPublic);
            if (this.isResolverNullProperty == null)
            {
                this.LogOnce("Failed to find 'IsResolverNull' field on XmlTextReaderImpl type");
                return;
            }

            // only allow initialization to be done once
            this.initializedCorrectly = true;
        }

        /// <summary>
        /// Uses reflection to get the private ParsingFunction state of the XmlTextReaderImpl object.
        /// NOTE: This property is only guaranteed to work while inside a callback in one of the ParseXXX callback
        /// Outside of that context the state could be undefined.
        /// </summary>
        /// <param name="xmlTextReaderImpl">The xml text reader impl to interrogate</param>
        /// <returns>The ParsingFunction enumeration value</returns>
        public int GetParsingFunction(object xmlTextReaderImpl)
        {
            this.Initialize(xmlTextReaderImpl);
            // Like GetXmlBody, this returns a default value when initialization failed.
            if (!this.initializedCorrectly)
            {
                return default(int);
            }
            return (int)this.parsingFunctionField.GetValue(xmlTextReaderImpl);
        }

        /// <summary>
        /// Uses reflection to get the private NextParsingFunction state of the XmlTextReaderImpl object.
        /// </summary>
        /// <param name="xmlTextReaderImpl">The xml text reader impl to interrogate</param>
        /// <returns>The ParsingFunction enumeration value</returns>
        public int GetNextParsingFunction(object xmlTextReaderImpl)
        {
            this.Initialize(xmlTextReaderImpl);
            if (!this.initializedCorrectly)
            {
                return default(int);
            }
            return (int)this.nextParsingFunctionField.GetValue(xmlTextReaderImpl);
        }

        /// <summary>
        /// Uses reflection to get the private NextNextParsingFunction state field of the XmlTextReaderImpl object.
        /// </summary>
        /// <param name="xmlTextReaderImpl">The xml text reader impl to interrogate</param>
        /// <returns>The ParsingFunction enumeration value</returns>
        public int GetNextNextParsingFunction(object xmlTextReaderImpl)
        {
            this.Initialize(xmlTextReaderImpl);
            if (!this.initializedCorrectly)
            {
                return default(int);
            }
            return (int)this.nextNextParsingFunctionField.GetValue(xmlTextReaderImpl);
        }

        /// <summary>
        /// Uses reflection to get the value of the private IsResolverNull property of the XmlTextReaderImpl object.
        /// </summary>
        /// <param name="xmlTextReaderImpl">The xml text reader impl to interrogate</param>
        /// <returns>True if no resolver object has been registered</returns>
        public bool IsResolverNull(object xmlTextReaderImpl)
        {
            this.Initialize(xmlTextReaderImpl);
            if (!this.initializedCorrectly)
            {
                return default(bool);
            }
            return (bool)this.isResolverNullProperty.GetValue(xmlTextReaderImpl, null);
        }

        /// <summary>
        /// Logs an error message once.  After the first time the message is logged, it skips logging subsequent calls.
        /// </summary>
        /// <param name="message">The message.</param>
        private void LogOnce(string message)
        {
            if (!this.loggedOnce)
            {
                Logging.LogError(message);
                this.loggedOnce = true;
            }
        }
    }
}
