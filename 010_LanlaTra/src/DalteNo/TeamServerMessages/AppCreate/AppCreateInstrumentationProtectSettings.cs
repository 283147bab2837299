using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	/// <summary>
	/// Has no DataContract attribute, so serializers that need one may ignore the DataMember names
	/// here.
	/// </summary>
	public class AppCreateInstrumentationProtectSettings
	{
		/// <summary>
		/// Indicates if protection is to be used.
		/// </summary>
		[DataMember( Name = "enable" ) ]
		public bool? Enable { get; set; }
	}
}
