/*
 * Carries facts about the host server: container name and version, operating system, .NET version
 * and CPU architecture, plus free-form custom properties. It is a data contract whose JSON keys
 * use dotted names such as os.name.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
	[DataContract]
	public class ServerSupplementalData
	{
		private string _containerName;
		private string _containerVersion;
		private string _osName;
		private string _clrVersion;
		private string _cpuArchitecture;
		private Dictionary<string, object> _customProperties;

		public ServerSupplementalData()
		{
			// Starts with an empty dictionary so callers can add entries without a null check,
			// though the setter can still replace it with null.
			CustomProperties = new Dictionary<string, object>();
		}
		
		[DataMember(Name="container.name")]
		public string ContainerName
		{
			get { return _containerName; }
			set { _containerName = value; }
		}

		[DataMember(Name="container.version")]
		public string ContainerVersion
		{
			get { return _containerVersion; }
			set { _containerVersion = value; }
		}

		[DataMember(Name="os.name")]
		public string OSName
		{
			get { return _osName; }
			set { _osName = value; }
		}

		/// <summary>
		/// Backed by _clrVersion but serialized as dotnet.version.
		/// </summary>
		[DataMember(Name="dotnet.version")]
		public string DotNetVersion
		{
			get { return _clrVersion; }
			set { _clrVersion = value; }
		}
		
		[DataMember(Name="cpu.architecture")]
		public string CPUArchitecture
		{
			get { return _cpuArchitecture; }
			set { _cpuArchitecture = value; }
		}
		
		[DataMember(Name="custom")]
		public Dictionary<string, object> CustomProperties
		{
			get { return _customProperties; }
			set { _customProperties = value; }
		}
	}
}
