/*
 * Names one place that data occupies in a method call: the return value, the instance, or a
 * numbered parameter. It reads this from short strings such as "R", "O" or "P2" and writes it back
 * in the same form. Create parses one token; CreateTarget and CreateSourceList wrap it for the
 * "target" and comma-separated "source" attributes. ToString, GetSourcesAsString and ToXAttribute
 * produce the text again, and Name only sets the XML attribute name.
 */
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DalteNo.Policy.Dataflow;
using DalteNo.Logs;

namespace DalteNo.Policy
{
    public class DataPointer
    {
        public DataPointerType Type { get; set; }
        public int ParameterIndex { get; set; }
        public string Name { get; set; } // used for XML

        /// <summary>
        /// Filled by the first ToString call and not cleared when Type or ParameterIndex change
        /// later.
        /// </summary>
        private string _dataPointerAsString;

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
        /// Name is ignored, so a "source" P1 and a "target" P1 compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var pointer = obj as DataPointer;
            return pointer != null &&
                    Type == pointer.Type &&
                   ParameterIndex == pointer.ParameterIndex;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        public override string ToString()
        {
            if (string.IsNullOrEmpty(_dataPointerAsString))
            {
                _dataPointerAsString = GetDataPointerAsString();
            }
            return _dataPointerAsString;
        }
        /// <summary>
        /// Return and ThisObject ignore ParameterIndex; any other type gives null, which ToString
        /// does not cache.
        /// </summary>
        private string GetDataPointerAsString()
        {
            switch (Type)
            {
                case DataPointerType.Return:
                    return "R";
                case DataPointerType.ThisObject:
                    return "O";
                case DataPointerType.Parameter:
                    return "P" + ParameterIndex;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Several pointers are joined with bare commas, so [P0, R] becomes "P0,R"; an empty array
        /// gives an empty string.
        /// </summary>
        public static string GetSourcesAsString(DataPointer[] sources)
        {
            if (sources == null)
            {
                return null;
            }
            if (sources.Length == 1)
            {
                return sources[0].ToString();
            }
            return string.Join(",", sources.Select(d => d.ToString()).ToArray());
        }
        /// <summary>
        /// Returns null when the pointer has no string form, and XElement skips null content.
        /// </summary>
        public XAttribute ToXAttribute()
        {
            string pointerString = this.ToString();
            if(string.IsNullOrEmpty(pointerString))
            {
                return null;
            }
            return new XAttribute(Name, pointerString);
        }
        /// <summary>
        /// Null or empty input gives null, not an empty array. Duplicates by type and index are
        /// dropped after uppercasing, so "P1,r,p1" yields [P1, R]; empty entries like in "P0,,P1"
        /// are skipped because Create returns null for them.
        /// </summary>
        public static DataPointer[] CreateSourceList(string sourceString)
        {
            if (string.IsNullOrEmpty(sourceString))
            {
                return null;
            }
            
            var sourceList = new List<DataPointer>();
            // Entries are trimmed, so "P0, P1" gives [P0, P1].
            string[] arguments = sourceString.Split(_commaSep);
            for(int i=0; i<arguments.Length; i++)
            {
                var source = Create("source", arguments[i].Trim());
                // don't add duplicates, keep the first one found
                if (source != null && !sourceList.Exists(dp => dp.Type == source.Type && dp.ParameterIndex == source.ParameterIndex))
                {
                    sourceList.Add(source);
                }
            }
            return sourceList.ToArray();
        }

        public static DataPointer CreateTarget(string targetString)
        {
            return Create("target", targetString);
        }

        /// <summary>
        /// Only the first character picks the type after uppercasing, so "ret" parses as Return.
        /// Input is not trimmed here, so a target of " R" falls to the default case. Only null or
        /// empty input returns null; anything else yields a pointer.
        /// </summary>
        public static DataPointer Create(string name, string parsedValue)
        {
            if (string.IsNullOrEmpty(parsedValue))
            {
                return null;
            }
            parsedValue = parsedValue.ToUpper();
            char ptrType = parsedValue[0];
            switch (ptrType)
            {
                case 'R':
                    return new DataPointer(name, DataPointerType.Return);
                case 'O':
                    return new DataPointer(name, DataPointerType.ThisObject);
                case 'P':
                    int paramIndex;
                    // "P12" gives index 12, while "P", "Pa" and "P-1" fall through to the P0
                    // default.
                    if(parsedValue.Length > 1 &&
                        int.TryParse(parsedValue.Substring(1), out paramIndex) &&
                        paramIndex >= 0) // skip the 'P'
                    {
                        return new DataPointer(name, DataPointerType.Parameter, paramIndex);
                    }
                    // malformed string for param value number
                    // guess at a default arg pos of 0
                    Logging.LogWarning("Bad DataPointer parameter index for name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue);
                    return new DataPointer(name, DataPointerType.Parameter, 0);
                default:
                    // bad arg format. guess at a default
                    Logging.LogWarning("Unrecognized DataPointer name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue);
                    return new DataPointer(name, DataPointerType.Parameter, 0);
            }
        }

        static char[] _commaSep = new char[] { ',' };
    }
}
