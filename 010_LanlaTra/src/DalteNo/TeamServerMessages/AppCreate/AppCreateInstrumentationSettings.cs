/*
 * Wraps the protect settings under the "protect" key of the instrumentation block.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages.AppCreate
{
	public class AppCreateInstrumentationSettings
	{
		[DataMember( Name = "protect" ) ]
		public AppCreateInstrumentationProtectSettings Protect { get; set; }
	}
}
