/*
 * Represents which value of a method a rule reads or writes: the return value, the instance
 * itself, or a numbered parameter. Policy text uses a compact form ("R", "O", or "P" followed by
 * an index). Create parses that form and ToString writes it back, so valid values round-trip.
 * CreateSourceList splits a comma-separated list into distinct pointers, and ToXAttribute emits
 * the text under the pointer's Name.
 */
using DalteNo.Logs;
using DalteNo.Model;
using DalteNo.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace LanlaTra.Policy.Dataflow
{
    public class DataPointer
    {
        /// <summary>
        /// Cache for ToString, filled on the first call from Type and ParameterIndex. Later changes
        /// to those properties are not reflected once it is set.
        /// </summary>
        private string _dataPointerAsString = null;
        public DataPointerType Type { get; set; }
        /// <summary>
        /// Only meaningful for Parameter pointers; the two-argument constructor leaves it at 0.
        /// </summary>
        public int ParameterIndex { get; set; }
        public string Name { get; set; }

        public DataPointer( string name, DataPointerType type )
        {
            Name = name;
            Type = type;
        }

        public DataPointer( string name, DataPointerType type, int parameterIndex )
        {
            Name = name;
            Type = type;
            ParameterIndex = parameterIndex;
        }

        /// <summary>
        /// Equality ignores Name, so a "source" and a "target" pointer to the same slot compare
        /// equal. Return and ThisObject pointers built by the two-argument constructor both carry
        /// index 0.
        /// </summary>
        public override bool Equals( object obj )
        {
            if( !( obj is DataPointer other ) )
            {
                return false;
            }

            return this.Type == other.Type && this.ParameterIndex == other.ParameterIndex;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            if( string.IsNullOrEmpty( _dataPointerAsString ) )
            {
                _dataPointerAsString = GetDataPointerAsString();
            }

            return _dataPointerAsString;
        }

        private string GetDataPointerAsString()
        {
            switch( Type )
            {
                case DataPointerType.Return:
                    return "R";
                case DataPointerType.ThisObject:
                    return "O";
                case DataPointerType.Parameter:
                    // For example, parameter index 2 prints as "P2".
                    return "P"+ ParameterIndex;
                default:
                    // An unlisted type yields null. ToXAttribute then returns null, and the cache
                    // stays empty, so the value is recomputed on every call.
                    return null;
            }
        }

        public static string GetSourcesAsString( DataPointer[] sources )
        {
            if( sources == null )
            {
                return null;
            }

            // A single pointer prints as is. Several are joined with commas (P0 and P2 give
            // "P0,P2"), which is the form CreateSourceList reads back.
            if( sources.Length == 1 )
            {
                return sources[0].ToString();
            }

            return string.Join( ",", sources.Select( d => d.ToString() ).ToArray() );
        }

        private static char[] _commaSep = { ',' };

        public System.Xml.Linq.XAttribute ToXAttribute()
        {
            string value = ToString();
            if( string.IsNullOrEmpty( value ))
            {
                return null;
            }
            return new System.Xml.Linq.XAttribute( Name, value );
        }

        /// <summary>
        /// Returns null for a null or empty string, otherwise an array with no duplicate slots.
        /// Each part is trimmed and upper-cased by Create, so "p1, P1,R" yields P1 and R. The first
        /// occurrence of a slot is kept.
        /// </summary>
        public static DataPointer [] CreateSourceList( string sourceString )
        {
            if( string.IsNullOrEmpty(sourceString) )
            {
                return null;
            }

            List<DataPointer> dataPointers = new List<DataPointer>();

            string[] sources = sourceString.Split( _commaSep );
            for( int i=0; i<sources.Length; i++ )
            {
                var source = Create( "source", sources[i].Trim() );
                if( source != null && !dataPointers.Exists( dp => dp.Type == source.Type && dp.ParameterIndex == source.ParameterIndex ) )
                {
                    dataPointers.Add( source );
                }
            }
            return dataPointers.ToArray();
        }

        public static DataPointer CreateTarget( string targetString )
        {
            return Create( "target", targetString );
        }

        public static DataPointer Create( string name, string parsedValue )
        {
            if( string.IsNullOrEmpty( parsedValue ) )
            {
                return null;
            }

            // Upper-casing makes "r", "o" and "p3" acceptable. Only the first character picks the
            // kind, so "Return" also parses as R.
            parsedValue = parsedValue.ToUpper();
            char firstChar = parsedValue[0];

            switch( firstChar )
            {
            case 'R':
                return new DataPointer( name, DataPointerType.Return );
            case 'O':
                return new DataPointer( name, DataPointerType.ThisObject );
            case 'P':
                // The text after "P" must be a non-negative integer; "P", "P-1" or "Px" fall to
                // the else branch.
                if( parsedValue.Length > 1 && int.TryParse( parsedValue.Substring( 1 ), out int parameterIndex ) && parameterIndex >= 0 )
                {
                    return new DataPointer( name, DataPointerType.Parameter, parameterIndex );
                }
                else
                {
                    Logging.GlobalLogger.Warn( "Bad DataPointer parameter index for name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue );
                    return new DataPointer( name, DataPointerType.Parameter, 0 );
                }
            // Unknown letters are not rejected but become parameter 0, so a bad policy value still
            // yields a pointer.
            default:
                Logging.GlobalLogger.Warn( "Unrecognized DataPointer name:{0} with value:'{1}'. Defaulting to P0.", name , parsedValue);
                return new DataPointer( name, DataPointerType.Parameter, 0 );
            }
        }
    }
}
