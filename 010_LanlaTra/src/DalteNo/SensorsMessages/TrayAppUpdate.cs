/*
 * Plain data carrier for one application's tray status: name, physical and server paths, analysis
 * status, request total and app pool.
 */
namespace DalteNo.SensorsMessages
{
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
