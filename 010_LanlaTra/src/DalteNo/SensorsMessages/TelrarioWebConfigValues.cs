/*
 * Holds ten application and session values as plain strings, all null until set.
 */
namespace DalteNo.SensorsMessages
{
	public class TelrarioWebConfigValues
	{
		public string AppName { get; set; }
		public string AppVersion { get; set; }
		public string AppGroup { get; set; }
		public string AppTags { get; set; }
		public string AppCode { get; set; }
		public string LibraryTags { get; set; }
		public string FindingTags { get; set; }
		public string AppMetadata { get; set; }
		public string SessionId { get; set; }
		public string SessionMetadata { get; set; }

		/// <summary>
		/// Writes every field as a name and value pair for logging; a null field shows as nothing
		/// after its colon.
		/// </summary>
		public override string ToString() => $"AppName: {AppName}, AppVersion: {AppVersion}, AppGroup: {AppGroup}, AppTags: {AppTags}, AppCode: {AppCode}, LibraryTags: {LibraryTags}, FindingTags: {FindingTags}, AppMetadata: {AppMetadata}, SessionId: {SessionId}, SessionMetadata: {SessionMetadata}";
	}
}
