using DalteNo.Logs;
using DalteNo.Utilities;
using DalteNo.Wrappers;
using ELFSharp.ELF;
using ELFSharp.ELF.Sections;
using NLog;
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace JalveMex.Utilities
{
  /// <summary>
  /// Gets the version of TelrarioProfiler[.dll/.so]
  /// </summary>
  public class NetCoreProfilerFileVersionProvider : IProfilerFileVersionProvider
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger("ProfilerVersionProvider");

    private readonly IRuntimeUtil _runtimeUtil;

    public NetCoreProfilerFileVersionProvider(IRuntimeUtil runtimeUtil) => _runtimeUtil = runtimeUtil;

    /// <param name="module">TelrarioProfiler[.dll/.so]</param>
    public Version GetFileVersion(IProcessModuleWrap module)
    {
      if (module == null)
      {
        return null;
      }

      if (_runtimeUtil.OsLinux)
      {
        // On linux there isn't a version property attached to the TelrarioProfiler.so so we need to extract that
        // version from a note we write into the file during build.
        try
        {
          var elf = ELFReader.Load(module.FileName);
          // SingleOrDefault throws if the file holds more than one note with this name; the catch
          // below turns that into null.
          var versionSection = elf.GetSections<INoteSection>().SingleOrDefault(x => x.Name == ".note.telrario.version");
          if (versionSection != null) 
          {
            // The note bytes are read as ASCII with trailing NULs stripped. A failed TryParse
            // leaves version null, and that null is returned.
            Version.TryParse(Encoding.ASCII.GetString(versionSection.Description).TrimEnd('\0'), out var version);

            return version;
          }
        }
        catch (Exception ex)
        {
          Logger.Debug(ex, "Error attempting to find 'TelrarioProfiler.so' version note.");
        }
      }
      else
      {
        // On windows, there is a file version property on the TelrarioProfiler.dll.
        var fileVersionInfo = module.FileVersionInfo;
        if (fileVersionInfo != null)
        {
          // On Windows an exception here is not caught and reaches the caller.
          return new Version(fileVersionInfo.FileMajorPart, fileVersionInfo.FileMinorPart, fileVersionInfo.FileBuildPart, fileVersionInfo.FilePrivatePart);
        }
      }

      return null;
    }
  }
}
