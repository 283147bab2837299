/*
 * Describes one stack frame as serialized fields and renders it as text. ToString builds the text
 * only once and caches it, so property changes made after the first non-empty result do not show.
 */
namespace DalteNo.TeamServerMessages
{
	using System.Runtime.Serialization;
	using System.Text;

	[DataContract]
	public class ProtectionRuleSampleStackTraceElement
	{
		[DataMember(Name = "declaringClass")]
		public string DeclaringClass { get; set; }

		[DataMember(Name = "methodName")]
		public string MethodName { get; set; }

		[DataMember(Name = "fileName")]
		public string Filename { get; set; }

		[DataMember(Name = "lineNumber")]
		public int LineNumber { get; set; }

		/// <summary>
		/// Holds the cached ToString result; an empty value means nothing has been built yet.
		/// </summary>
		private string _frameString = string.Empty;

		public ProtectionRuleSampleStackTraceElement()
		{

		}

		public ProtectionRuleSampleStackTraceElement(string declaringClass, string methodName, string filename, int lineNumber)
		{
			this.DeclaringClass = declaringClass;
			this.MethodName = methodName;
			this.Filename = filename;
			this.LineNumber = lineNumber;
		}

		public override string ToString()
		{
			if (string.IsNullOrEmpty(_frameString))
			{
				if (!string.IsNullOrEmpty(this.DeclaringClass))
				{
					if (!string.IsNullOrEmpty(this.MethodName))
					{
						StringBuilder sb = new StringBuilder();
						sb.AppendFormat("{0}.{1}", this.DeclaringClass, this.MethodName);

						if (!string.IsNullOrEmpty(this.Filename))
						{
							sb.AppendFormat(" ({0}", this.Filename);
							if (this.LineNumber > 0)
							{
								sb.AppendFormat(": {0}", this.LineNumber);
							}
							sb.Append(")");
						}

						_frameString = sb.ToString();
					}
				}
			}

			return _frameString;
		}
	}
}
