namespace DalteNo.SensorsMessages
{
    /// <summary>
    /// Represents an update to the app's info.
    /// </summary>
    public class TrayAppUpdate : ISensorMessage
    {
        public string AppName { get; set; }

        public string AppPath { get; set; }

        public ApplicationStatus AppStatus { get; set; }

        public string ServerPath { get; set; }

        public int TotalRequests { get; set; }

        public string AppPoolName { get; set; }
    }
}
