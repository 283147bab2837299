/*
 * Carries the application name, executable, root and web paths; virtual root defaults to "/" and
 * environment name to "Unknown".
 */
namespace DalteNo {
	public class StartupContext {
		public string ApplicationName { get; set; }
		public string ServerExecutablePath { get; set; }
		public string ApplicationRootPath { get; set; }
		public string WebRootPath { get; set; }
		public string VirtualRootPath { get; set; } = "/";
		public string EnvironmentName { get; set; } = "Unknown";
	}
}
