namespace LanlaTra.Model
{
    public class TelrarioWebConfigValues
    {
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string AppGroup { get; set; }
        public string AppTags { get; set; } 
        public string AppCode { get; set; }
        public string LibraryTags { get; set; }
        public string FindingTags { get; set;}
        public string AppMetadata { get; set;}
        public string SessionId { get; set; }
        public string SessionMetadata { get; set; }

        public override string ToString()
        {
            return "AppName: " + AppName + "" +
                   ", AppVersion: " + AppVersion + "" +
                   ", AppGroup: " + AppGroup + "" +
                   ", AppTags: " + AppTags + "" +
                   ", AppCode: " + AppCode + "" +
                   ", LibraryTags: " + LibraryTags + "" +
                   ", FindingTags: " + FindingTags + "" +
                   ", AppMetadata: " + AppMetadata + "" +
                   ", SessionId: " + SessionId + "" +
                   ", SessionMetadata: " + SessionMetadata + "";
        }
    }
}
