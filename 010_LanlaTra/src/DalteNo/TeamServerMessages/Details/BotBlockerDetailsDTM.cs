/*
 * Carries a bot name and user agent string, written to data contracts under the keys "bot" and
 * "userAgent".
 */
using System.Runtime.Serialization;
using DalteNo.TeamServerMessages.Finding.Event;

namespace DalteNo.TeamServerMessages.Details {
	[DataContract]
	public class BotBlockerDetailsDTM
	{
		[DataMember(Name = "bot")]
		public string Bot { get; set; }

		[DataMember(Name = "userAgent")]
		public string UserAgent { get; set; }
	}
}
