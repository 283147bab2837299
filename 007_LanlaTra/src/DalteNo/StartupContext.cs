/*
 * Carries startup paths and names. The root path must be given when the object is created and
 * cannot change afterwards, while the other values can still be set.
 */
namespace DalteNo;

public class StartupContext
{
  public required string ApplicationRootPath { get; init; }
  public string? ApplicationName { get; set; }
  public string? ServerExecutablePath { get; set; }
  public string? WebRootPath { get; set; }

  public string VirtualRootPath { get; set; } = "/";

  public string EnvironmentName { get; set; } = "Unknown";
}
