/*
 * Enumerations used by team server messages, spread over four namespaces: the source and document
 * format of user input, database connection kinds, finding kinds, impact scores and syslog
 * transport.
 */
using System.Runtime.Serialization;

namespace DalteNo.TeamServerMessages
{
	[DataContract]
	public enum UserInputDocumentType { JSON, XML, NORMAL }
	[DataContract]
	public enum UserInputType
	{
		BODY, COOKIE_NAME, COOKIE_VALUE, HEADER, PARAMETER_NAME, PARAMETER_VALUE, QUERYSTRING, URI, SOCKET,
		JSON_VALUE, JSON_ARRAYED_VALUE, MULTIPART_CONTENT_TYPE, MULTIPART_VALUE, MULTIPART_FIELD_NAME, MULTIPART_NAME,
		XML_VALUE, DWR_VALUE, UNKNOWN, METHOD, REQUEST
	}
}

namespace DalteNo.TeamServerMessages.AppUpdate
{
	public enum DatabaseConnectionType { None, Unknown, DotNetSql, OleDb, ODBC, MsOracleClient }
}

namespace DalteNo.TeamServerMessages.Details
{
	public enum Finding { CHAINING, BACKDOOR }
}

namespace DalteNo.TeamServerMessages.Protect
{
	public enum ImpactScore { NONE, LOW, MEDIUM, HIGH, CRITICAL }

	/// <summary>
	/// Data contract serialization writes this type as "syslogConnectionType" and each member as
	/// its EnumMember string.
	/// </summary>
	[DataContract(Name = "syslogConnectionType")]
	public enum SyslogConnectionType
	{
		[EnumMember(Value = "UNENCRYPTED")]
		Unencrypted,
		[EnumMember(Value = "ENCRYPTED")]
		Encrypted
	}
}
