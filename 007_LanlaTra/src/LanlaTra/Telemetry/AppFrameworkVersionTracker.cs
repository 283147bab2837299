/*
 * Records, once per framework type, the version of the assembly tied to a detected application
 * framework and publishes it as a dynamic status-report tag. AddFramework drops Unset, then
 * TryAddFramework checks the dictionary, asks the injected finder for the version through
 * DetermineVersion, stores it, and adds a tag named by MapFrameworkToTagName. A marker tag
 * "detectedFrameworkReportVersion" = "v1" is added before the first framework tag. Failures are
 * logged as warnings and never reach the caller.
 */
namespace LanlaTra.Telemetry
{
  using System;
  using System.Collections.Concurrent;

  using Common.Telemetry.StatusReports;

  using NLog;

  using NLogManager = Common.Logs.NLogManager;
  
  using Model;

  public class AppFrameworkVersionTracker : IAppFrameworkVersionTracker
  {
    private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(AppFrameworkVersionTracker));
    
    /// <summary>
    /// Set once the marker tag has been written; volatile so other threads see the write.
    /// </summary>
    private volatile bool _addedVersionTag;
    private readonly IStatusReportDynamicTags _dynamicTags;
    private readonly IAssemblyVersionFinder _assemblyVersionFinder;
    
    /// <summary>
    /// Framework type to "major.minor" version; holds only types whose version was found, so
    /// presence means the type is done.
    /// </summary>
    private readonly ConcurrentDictionary<AppFrameworkType, string> _appFrameworkVersion =
      new ConcurrentDictionary<AppFrameworkType, string>();
    
    public AppFrameworkVersionTracker(IAssemblyVersionFinder assemblyVersionFinder, IStatusReportDynamicTags dynamicTags)
    {
      _assemblyVersionFinder = assemblyVersionFinder;
      _dynamicTags = dynamicTags;
    }

    public void AddFramework(AppFrameworkType frameworkType)
    {
      if (frameworkType == AppFrameworkType.Unset)
      {
        return;
      }
      
      TryAddFramework(frameworkType);
    }
      
    private void TryAddFramework(AppFrameworkType frameworkType)
    {
      try
      {
        // A type already recorded skips the assembly scan entirely.
        if(_appFrameworkVersion.TryGetValue(frameworkType, out _))
        {
          return;
        }
        
        var version = DetermineVersion(frameworkType);
        // Null or empty means the assembly is not loaded or the type is unhandled; nothing is
        // stored, so a later call for the same type tries again.
        if (string.IsNullOrEmpty(version))
        {
          return;
        }
        
        // TryAdd is false if another thread stored this type after the check above, so only one
        // caller logs and tags it.
        if (_appFrameworkVersion.TryAdd(frameworkType, version))
        {
          Logger.Info(() => $"Identified application framework:{frameworkType} version:{version}");
          
          var tagName = MapFrameworkToTagName(frameworkType);
          if (string.IsNullOrEmpty(tagName))
          {
            return;
          }
          
          // The marker tag goes out ahead of the first framework tag.
          if (!_addedVersionTag)
          {
            _dynamicTags.AddTag("detectedFrameworkReportVersion", "v1");
            _addedVersionTag = true;
          }
          
          _dynamicTags.AddTag(tagName, version);
        }
      }
      catch(Exception ex)
      {
        // Exceptions from the finder or the tag store are logged here and swallowed.
        const string message = "Exception while determining application framework version.";
        Logger.Warn(ex, message);
      }
    }

    /// <summary>
    /// Picks the assembly whose loaded version stands for the framework; WebForms and WebPages both
    /// read System.Web, so they report the same version.
    /// </summary>
    private string DetermineVersion(AppFrameworkType frameworkType)
    {
      switch (frameworkType)
      {
        case AppFrameworkType.Asmx:
          return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Extensions");
        case AppFrameworkType.AspNetMvc:
          return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Mvc");
        case AppFrameworkType.AspNetWebForms:
          return _assemblyVersionFinder.GetVersionForAssembly("System.Web");
        case AppFrameworkType.AspNetWebPages:
          return _assemblyVersionFinder.GetVersionForAssembly("System.Web");
        case AppFrameworkType.WebApi:
          return _assemblyVersionFinder.GetVersionForAssembly("System.Web.Http");
        case AppFrameworkType.Wcf:
          return _assemblyVersionFinder.GetVersionForAssembly("System.ServiceModel");
        case AppFrameworkType.AspNetCoreMvc:
          return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNetCore.Mvc.Core");
        case AppFrameworkType.AspNetCoreRazorPages:
          return _assemblyVersionFinder.GetVersionForAssembly("Microsoft.AspNetCore.Mvc.RazorPages");
        default:
          Logger.Debug(() => $"Did not have handling for {nameof(AppFrameworkType)}:{frameworkType}");
          return null;
      }
    }
    
    private static string MapFrameworkToTagName(AppFrameworkType frameworkType)
    {
      switch (frameworkType)
      {
        case AppFrameworkType.Asmx:
          return "detectedFrameworkAsmxVersion";
        case AppFrameworkType.AspNetMvc:
          return "detectedFrameworkAspNetMvcVersion";
        case AppFrameworkType.AspNetWebForms:
          return "detectedFrameworkAspNetWebFormsVersion";
        case AppFrameworkType.AspNetWebPages:
          return "detectedFrameworkAspNetWebPagesVersion";
        case AppFrameworkType.WebApi:
          return "detectedFrameworkWebApiVersion";
        case AppFrameworkType.Wcf:
          return "detectedFrameworkWcfVersion";
        case AppFrameworkType.AspNetCoreMvc:
          return "detectedFrameworkAspNetCoreMvcVersion";
        case AppFrameworkType.AspNetCoreRazorPages:
          return "detectedFrameworkAspNetCoreRazorPagesVersion";
        // No tag name: the version is still stored and logged, but no tag is added.
        default:
          return null;
      }
    }
  }
}
