/*
 * Groups one type's reflected property and field wrappers; either list may be null.
 */
using System.Collections.Generic;

namespace LanlaTra.Sensors.BodyParsing
{
	public class PropAndFieldInfo
	{
		public List<TelrarioPropInfo> Properties { get; set; }
		public List<TelrarioFieldInfo> Fields { get; set; }
	}
}
