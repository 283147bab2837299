using System.Xml.Linq;
using DalteNo.Logs;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Instrumentation
{
    public sealed class DataPointer
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DataPointer));
        private string _dataPointerAsStringCache;

        public const string PointerSource = "source";
        public const string PointerTarget = "target";

        public string Name { get; }
        /// <summary>
        /// What type is this sink named by rule section with respect to DataflowContext
        /// </summary>
        public DataPointerType Type { get; }

        /// <summary>
        /// What is the index of the parameter if this is a parameter pointer. Useful
        /// for doing comparisons in the InputAnalyzer. i.e. looking for the right parameter.
        /// Need not be set if this is not for parameter pointers.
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

        public XAttribute ToXAttribute()
        {
            var source = ToString();
            // Returns null when the pointer has no string form, which happens only for a Parameter
            // pointer with a negative index.
            return string.IsNullOrEmpty(source) ? null : new XAttribute(Name, source);
        }

        private bool Equals(DataPointer other)
        {
            // Name is ignored, so a "source" and a "target" pointer to the same slot compare
            // equal. This must stay consistent with GetHashCode.
            return Type == other.Type && ParameterIndex == other.ParameterIndex;
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            // Values of other runtime types are never equal; since the class is sealed, this is a
            // plain type check.
            return ReferenceEquals(this, obj) || obj.GetType() == GetType() && Equals((DataPointer) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // ReSharper disable NonReadonlyMemberInGetHashCode
                return ((int) Type * 397) ^ ParameterIndex;
                // ReSharper restore NonReadonlyMemberInGetHashCode
            }
        }

        public static bool operator ==(DataPointer left, DataPointer right)
        {
            // Calls object.Equals(object, object), which handles nulls on either side before
            // calling the override, so comparing with null doesn't throw.
            return Equals(left, right);
        }

        public static bool operator !=(DataPointer left, DataPointer right)
        {
            return !Equals(left, right);
        }

        public override string ToString()
        {
            // A null result is never cached, so a pointer with no string form recomputes on every
            // call.
            if (string.IsNullOrEmpty(_dataPointerAsStringCache))
            {
                _dataPointerAsStringCache = GetDataPointerAsString();
            }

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
                    // Indexes 0–4 return literal strings and avoid allocation; larger indexes are
                    // concatenated, e.g. 7 gives "P7". Negative indexes reach the break and return
                    // null.
                    if (ParameterIndex == 0)
                    {
                        return "P0";
                    }

                    if (ParameterIndex == 1)
                    {
                        return "P1";
                    }

                    if (ParameterIndex == 2)
                    {
                        return "P2";
                    }

                    if (ParameterIndex == 3)
                    {
                        return "P3";
                    }

                    if (ParameterIndex == 4)
                    {
                        return "P4";
                    }

                    if (ParameterIndex > 4)
                    {
                        return "P" + ParameterIndex;
                    }

                    break;
            }

            return null;
        }

        /// <summary>
        /// Parse a collection of DataPointers to a string
        /// </summary>
        /// <param name="sources">collection of data pointers</param>
        /// <returns>string of data pointers delimited by commas</returns>
        public static string GetSourcesAsString(DataPointer[] sources)
        {
            if (sources == null)
            {
                return null;
            }

            //precheck for only one source
            if (sources.Length == 1)
            {
                return sources[0].ToString();
            }

            // Throws if any element is null.
            return string.Join(",", sources.Select(d => d.ToString()));
        }

        /// <summary>
        /// Produce a list of datapionters from user input
        /// </summary>
        /// <param name="sourceString">string that should be comma-delimited</param>
        /// <returns>datapointers that relate to the source string</returns>
        public static DataPointer[] CreateSourceList(string sourceString)
        {
            if (string.IsNullOrEmpty(sourceString))
            {
                return null;
            }

            var sources = new List<DataPointer>();
            // Empty parts, as in "P0,,R", produce null from Create and are skipped. Parts are
            // trimmed, so "P0, R" gives P0 and R.
            foreach (var sourcePart in sourceString.Split(CommaSeparator))
            {
                // Note that we've reached a state where we are tracking dataflows that include duplicates
                // in the sources list. This is incorrectly reported as a duplicate dataflow which
                // misrepresents app performance and increments the unique dataflows metric
                var source = Create("source", sourcePart.Trim());
                // Duplicates are matched on Type and ParameterIndex, the same fields as Equals.
                // For example, "P1,p1,R" yields P1 and R, in first-seen order. An input like
                // "X,P0" also yields one P0, because the unrecognized "X" defaults to P0.
                if (source != null && !sources.Exists(dp => dp.Type == source.Type && dp.ParameterIndex == source.ParameterIndex))
                {
                    sources.Add(source);
                }
            }

            return sources.ToArray();
        }

        /// <summary>
        /// Creates a data pointer to a target
        /// </summary>
        /// <param name="targetString">user entry</param>
        /// <returns>A datapointer representing a target, default is P0</returns>
        public static DataPointer CreateTarget(string targetString)
        {
            return Create("target", targetString);
        }

        /// <summary>
        /// Creates a data pointer to a target
        /// </summary>
        /// <param name="name">name of the data pointer, e.g. source, target</param>
        /// <param name="parsedValue">the value in string form that will be parsed</param>
        /// <returns>A datapointer representing a target, default is the 0th parameter</returns>
        public static DataPointer Create(string name, string parsedValue)
        {
            if (string.IsNullOrEmpty(parsedValue))
            {
                return null;
            }

            // Upper-casing makes "r", "o" and "p2" valid. Only the first character picks the type,
            // so "Return" and "R9" both mean Return.
            parsedValue = parsedValue.ToUpper();
            switch (parsedValue[0])
            {
                case 'R':
                    return new DataPointer(name, DataPointerType.Return);
                case 'O':
                    return new DataPointer(name, DataPointerType.ThisObject);
                case 'P':
                    // "P", a non-numeric suffix, a negative number or an int overflow all fall
                    // back to P0 with a warning and never throw. For example, "P12" gives index 12
                    // and "P-1" gives index 0.
                    if (parsedValue.Length > 1 && int.TryParse(parsedValue.Substring(1), out var value) && value >= 0)
                    {
                        return new DataPointer(name, DataPointerType.Parameter, value);
                    }
                    Logger.Warn("Bad DataPointer parameter index for name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue);
                    return new DataPointer(name, DataPointerType.Parameter, 0);
                default:
                    Logger.Warn("Unrecognized DataPointer name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue);
                    // Any unknown leading letter also becomes P0, so a typo silently targets the
                    // first parameter. Only the warning records it.
                    return new DataPointer(name, DataPointerType.Parameter, 0);
            }
        }

        private static readonly char[] CommaSeparator = {','};
    }
}
