/*
 * Represents one end of a dataflow rule: the return value, the receiving object or a numbered
 * parameter. It converts each to and from the compact text form 'R', 'O' or 'P<n>' used in policy
 * XML attributes.
 */
using System.Linq;
using System.Xml.Linq;

namespace LanlaTra.Policy.Dataflow
{
	public class DataPointer
	{
		private static char[] _commaSep = new char[] { ',' };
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

		public DataPointerType Type { get; set; }
		public int ParameterIndex { get; set; }
		public string Name { get; set; }

		/// <summary>
		/// Equality looks only at Type and ParameterIndex and ignores Name, so a source and a
		/// target for the same parameter compare equal.
		/// </summary>
		public override bool Equals(object obj)
		{
			var dp = obj as DataPointer;
			if (dp != null)
			{
				if (Type == dp.Type)
					return ParameterIndex == dp.ParameterIndex;
				return false;
			}
			return false;
		}

		public override int GetHashCode()
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// The text form is computed on the first call and cached after that.
		/// </summary>
		public override string ToString()
		{
			if (string.IsNullOrEmpty(_dataPointerAsString))
				_dataPointerAsString = GetDataPointerAsString();
			return _dataPointerAsString;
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
					return "P" + ParameterIndex.ToString();
				default:
					break;
			}
			return null;
		}

		/// <summary>
		/// Joins the text forms with commas, e.g. P0 and P2 give 'P0,P2', which CreateSourceList
		/// reads back.
		/// </summary>
		public static string GetSourcesAsString(DataPointer[] sources)
		{
			if (sources == null)
				return null;
			if (sources.Length == 1)
				return sources[0].ToString();

			var separator = ",";
			return string.Join(separator, sources.Select(d => d.ToString()).ToArray());
		}

		public XAttribute ToXAttribute()
		{
			var dataPointerAsString = ToString();
			if (!string.IsNullOrEmpty(dataPointerAsString))
				return new XAttribute(Name, dataPointerAsString);
			return null;
		}

		/// <summary>
		/// Splits on commas without trimming and drops repeats of the same type and index, so
		/// 'P0,p0,R' yields P0 and R. Null or empty input returns null.
		/// </summary>
		public static DataPointer[] CreateSourceList(string sourceString)
		{
			if (string.IsNullOrEmpty(sourceString))
				return null;

			var sources = new System.Collections.Generic.List<DataPointer>();
			var items = sourceString.Split(_commaSep);
			for (int i = 0; i < items.Length; i++)
			{
				var source = Create("source", items[i]);
				if (source != null && !sources.Exists(dp => dp.Type == source.Type && dp.ParameterIndex == source.ParameterIndex))
					sources.Add(source);
			}

			return sources.ToArray();
		}

		public static DataPointer CreateTarget(string targetString)
		{
			return Create("target", targetString);
		}

		/// <summary>
		/// Only the first character selects the kind, without regard to case, so 'p3' gives
		/// parameter 3. A missing, non-numeric or negative index, or any other letter, is logged
		/// and falls back to parameter 0.
		/// </summary>
		public static DataPointer Create(string name, string parsedValue)
		{
			if (string.IsNullOrEmpty(parsedValue))
				return null;

			parsedValue = parsedValue.ToUpper();
			var type = parsedValue[0];
			switch (type)
			{
				case 'R':
					return new DataPointer(name, DataPointerType.Return);
				case 'O':
					return new DataPointer(name, DataPointerType.ThisObject);
				case 'P':
					if (parsedValue.Length > 1)
					{
						var paramIndex = -1;
						if (int.TryParse(parsedValue.Substring(1), out paramIndex) && paramIndex >= 0)
							return new DataPointer(name, DataPointerType.Parameter, paramIndex);
					}
					DalteNo.Logs.Logging.GlobalLogger.Warn("Bad DataPointer parameter index for name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue);
					break;
				default:
					DalteNo.Logs.Logging.GlobalLogger.Warn("Unrecognized DataPointer name:{0} with value:'{1}'. Defaulting to P0.", name, parsedValue);
					break;
			}

			return new DataPointer(name, DataPointerType.Parameter, 0);
		}
	}
}
