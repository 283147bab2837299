/*
 * Names one slot of an intercepted call (the this object, the return value or a numbered
 * parameter) and converts it between that form and short codes such as "O", "R" and "P3". Create
 * parses one code, CreateTarget parses a single target, and CreateSourceList parses a
 * comma-separated source list and drops duplicates. ToString, GetSourcesAsString and ToXAttribute
 * render pointers back to codes. Equality and hashing use only Type and ParameterIndex, so
 * pointers with different names compare equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using NLog;

namespace LanlaTra.Instrumentation
{
    public sealed class DataPointer
    {
        static readonly ILogger Logger = DalteNo.Logs.NLogManager.CreateLogger("DataPointer");

        /// <summary>
        /// Holds the rendered code after the first ToString call. A null result is never stored, so
        /// for such pointers it is recomputed on every call.
        /// </summary>
        private string _dataPointerAsStringCache;
        private static readonly char[] CommaSeparator = {','};

        public string Name { get; }
        public DataPointerType Type { get; }

        /// <summary>
        /// Stays 0 for pointers built without an index, so two Return pointers, or two ThisObject
        /// pointers, always compare equal.
        /// </summary>
        public int ParameterIndex { get; }

        public DataPointer(string name, DataPointerType type)
        {
            Name = name;
            Type = type;
        }

        public DataPointer(string name, DataPointerType type, int parameterIndex)
        {
            Name = name;
            Type = type;
            ParameterIndex = parameterIndex;
        }

        /// <summary>
        /// Returns an attribute named after Name that holds the code. Returns null when the code is
        /// null or empty, for example for a parameter with a negative index.
        /// </summary>
        public XAttribute ToXAttribute()
        {
            return this.ToString() is { } s and not ""
                ? new XAttribute(Name, s)
                : null;
        }

        /// <summary>
        /// Name is left out of the comparison. This is reached only after Equals(object) has ruled
        /// out null and checked the exact runtime type.
        /// </summary>
        private bool Equals(DataPointer other)
        {
            return Type == other.Type && ParameterIndex == other.ParameterIndex;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != GetType()) return false;
            return Equals((DataPointer)obj);
        }

        public override int GetHashCode()
        {
            // Overflow in the multiply wraps instead of throwing. The hash mixes the same two
            // fields that Equals compares, so equal pointers hash alike.
            unchecked
            {
                var hashCode = (int)Type;
                hashCode = (hashCode * 397) ^ ParameterIndex;
                return hashCode;
            }
        }

        public static bool operator ==(DataPointer left, DataPointer right)
        {
            return object.Equals(left, right);
        }

        public static bool operator !=(DataPointer left, DataPointer right)
        {
            return !object.Equals(left, right);
        }

        public override string ToString()
        {
            if (string.IsNullOrEmpty(_dataPointerAsStringCache))
                _dataPointerAsStringCache = GetDataPointerAsString();
            return _dataPointerAsStringCache;
        }

        private string GetDataPointerAsString()
        {
            switch (Type)
            {
                case DataPointerType.Return:
                    return "R";
                case DataPointerType.ThisObject:
                    return "O";
                case DataPointerType.Parameter:
                    // Indexes 0 to 4 return literal strings and larger ones are built by
                    // concatenation, e.g. 12 gives "P12". A negative index breaks out of the
                    // switch and yields null.
                    if (ParameterIndex == 0)
                        return "P0";
                    if (ParameterIndex == 1)
                        return "P1";
                    if (ParameterIndex == 2)
                        return "P2";
                    if (ParameterIndex == 3)
                        return "P3";
                    if (ParameterIndex == 4)
                        return "P4";
                    if (ParameterIndex > 4)
                        return "P" + ParameterIndex.ToString();
                    break;
            }

            return null;
        }

        /// <summary>
        /// Null input gives null and one element gives its code alone. More elements are joined
        /// with commas, e.g. [P0, R] gives "P0,R". An empty array gives an empty string.
        /// </summary>
        public static string GetSourcesAsString(DataPointer[] sources)
        {
            if (sources == null)
                return null;
            if (sources.Length == 1)
                return sources[0].ToString();

            return string.Join(",", sources.Select(d => d.ToString()));
        }

        /// <summary>
        /// Trace: "p2,R,P2" splits into three parts. "p2" is upper-cased in Create to P2, R is
        /// added, and the second P2 matches an existing Type and index, so it is skipped, giving
        /// [P2, R]. Empty parts return null from Create and are skipped. Null or empty input
        /// returns null, not an empty array.
        /// </summary>
        public static DataPointer[] CreateSourceList(string sourceString)
        {
            if (string.IsNullOrEmpty(sourceString))
                return null;

            var results = new List<DataPointer>();
            var source_strings = sourceString.Split(CommaSeparator);
            for (var i = 0; i < source_strings.Length; i++)
            {
                var source = Create("source", source_strings[i]);
                if (source == null ||
                    results.Exists(dp => dp.Type == source.Type && dp.ParameterIndex == source.ParameterIndex))
                    continue;

                results.Add(source);
            }

            return results.ToArray();
        }

        public static DataPointer CreateTarget(string targetString)
        {
            return Create("target", targetString);
        }

        public static DataPointer Create(string name, string parsedValue)
        {
            if (string.IsNullOrEmpty(parsedValue))
                return null;

            // Upper-casing lets "p1" and "P1" parse alike. Only the first character picks the
            // case, so "OBJ" also becomes ThisObject, and a leading space falls to the default
            // branch.
            parsedValue = parsedValue.ToUpper();

            switch (parsedValue[0])
            {
                case 'O':
                    return new DataPointer(name, DataPointerType.ThisObject);
                case 'P':
                    // Anything after "P" must parse as a non-negative integer. "P", "Px" or "P-1"
                    // log a warning and fall back to P0.
                    if (parsedValue.Length > 1 && int.TryParse(parsedValue.Substring(1), out var paramIndex))
                    {
                        if (paramIndex >= 0)
                            return new DataPointer(name, DataPointerType.Parameter, paramIndex);
                    }

                    Logger.Warn("Bad DataPointer parameter index for name:{0} with value:'{1}'. Defaulting to P0.",
                        name, parsedValue);
                    return new DataPointer(name, DataPointerType.Parameter, 0);
                case 'R':
                    return new DataPointer(name, DataPointerType.Return);
                // An unrecognized code never fails the parse. It becomes parameter 0 after a
                // warning, so a mistyped code points at the first parameter.
                default:
                    Logger.Warn("Unrecognized DataPointer name:{0} with value:'{1}'. Defaulting to P0.", name,
                        parsedValue);
                    return new DataPointer(name, DataPointerType.Parameter, 0);
            }
        }
    }
}
