/*
 * Pairs a System.Version with a service pack string for display.
 */
namespace DalteNo.TeamServerMessages
{
	public class FrameworkVersionData
	{
		private System.Version _version;
		private string _servicePack;

		public System.Version Version
		{
			get { return _version; }
			set { _version = value; }
		}

		public string ServicePack
		{
			get { return _servicePack; }
			set { _servicePack = value; }
		}

		public FrameworkVersionData(System.Version v, string sp)
		{
			Version = v;
			ServicePack = sp;
		}

		public override string ToString()
		{
			// For Version 4.0 and ServicePack "1" this yields "4.0 SP1", while a null or empty
			// pack gives just "4.0".
			return string.IsNullOrEmpty(ServicePack)
			       	? Version.ToString()
			       	: Version.ToString() + " SP" + ServicePack;
		}
	}
}
