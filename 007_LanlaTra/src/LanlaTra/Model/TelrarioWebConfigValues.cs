/*
 * Holds application and session settings as plain settable strings, with no validation or
 * defaults. ToString turns them into one readable line.
 */
namespace LanlaTra.Model
{
    /// <summary>
    /// Configuration values originating from the web.config
    /// </summary>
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
        /// Writes all ten properties in declaration order as comma-separated "label: value" pairs;
        /// a null property leaves an empty value after its label, e.g. "AppName: , AppVersion:
        /// 1.0".
        /// </summary>
        public override string ToString()
        {
            return $"AppName: {AppName}, AppVersion: {AppVersion}, AppGroup: {AppGroup}, AppTags: {AppTags}," +
                $" AppCode: {AppCode}, LibraryTags: {LibraryTags}, FindingTags: {FindingTags}, AppMetadata: {AppMetadata}," +
                $" SessionId: {SessionId}, SessionMetadata: {SessionMetadata}";
        }
    }
}
