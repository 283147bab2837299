/*
 * Builds a catch-all NLog rule that writes every level from Trace to Fatal, through an
 * asynchronous wrapper, to a UTF-8 log file with size-based archiving and a tab-separated line
 * layout assembled from the custom renderers.
 */
#region

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using System;
using System.IO;
using System.Text;

#endregion

namespace DalteNo.Logs.Internal.Rules
{
  /// <summary>
  /// This rule is global on all writable log sources, that is all operational log sources. The operational log sources
  /// reside in the log directory.
  /// </summary>
  public class GlobalLoggerRuleConvention : ILoggerRuleConvention
  {
    private const string LongDate = "${longdate}\t";

    /// <summary>
    /// Shows the levelNameOverride event property when set, otherwise the uppercase level; a
    /// negative padding left-aligns the text in a fixed-width column.
    /// </summary>
    private const string EventProperties =
      "${event-properties:item=levelNameOverride:whenEmpty=${level:uppercase=true:padding=-6}}\t";

    private const string ProcessId = "${processid}:${telrario-thread-id:padding=-4}\t";
    private const string CorrelationId = "${telrario-correlation-id:padding=-8}\t";
    private const string CurrentCulture = "${telrario-current-culture:padding=-9}\t";
    private const string PaddedLogger = "${telrario-padded-logger}\t";

    /// <summary>
    /// Newlines in the message and exception become literal \r\n text, keeping each event on one
    /// line; the message text comes from the unmasking renderer.
    /// </summary>
    private const string ReplaceNewlines =
      @"${replace-newlines:replacement=\\r\\n:${unmasked-message}${onexception:inner= Exception\: ${exception:format=ToString}}}";

    public const string Layout = LongDate
                                 + EventProperties
                                 + ProcessId
                                 + CorrelationId
                                 + PaddedLogger
                                 + ReplaceNewlines;

    /// <summary>
    /// Same as Layout with a culture column between the correlation id and the logger name; chosen
    /// when LogCurrentCulture is set.
    /// </summary>
    public const string LayoutWithCulture = LongDate
                                            + EventProperties
                                            + ProcessId
                                            + CorrelationId
                                            + CurrentCulture
                                            + PaddedLogger
                                            + ReplaceNewlines;

    public LoggingRule CreateRule(LoggingSettings settings)
    {
      // FixedText is null when the directory text holds layout renderers, and Path.Combine then
      // throws, so the directory must be plain text.
      var logDirectoryLayout = new SimpleLayout(settings.LogDirectory);
      var logDirectory = logDirectoryLayout.FixedText;

      var logFileName = settings.LogFileNameFormatter.FormatLogFile(settings.LogType, settings.LogSource, settings.StartupTime, true);
      var logFilePath = Path.Combine(logDirectory, logFileName);

      var archiveFileName = settings.LogFileNameFormatter.FormatArchiveFile(
        settings.LogType, settings.LogSource, settings.StartupTime, settings.ArchivedFileCount, true);
      var archiveFilePath = Path.Combine(logDirectory, archiveFileName);

      // Example: a roll size of 10 MB gives 10485760 bytes; with no archived files the value is
      // -1, which turns size-based archiving off.
      var archiveAboveSize = settings.ArchivedFileCount > 0 ? settings.FileRollSizeMb * 1024 * 1024 : -1;

      // The footer fills the same columns as the layout, with ALWAYS in the level slot and Logger
      // in the logger slot, so the closing line lines up with normal entries.
      var fileTarget = new FileTarget
      {
        FileName = logFilePath,
        Encoding = Encoding.UTF8,
        ArchiveAboveSize = archiveAboveSize,
        ArchiveFileName = archiveFilePath,
        KeepFileOpen = false,
        ConcurrentWrites = false,
        OpenFileCacheTimeout = 30,
        EnableFileDelete = true,
        MaxArchiveFiles = settings.ArchivedFileCount,
        WriteBom = false,
        Footer = LongDate + "ALWAYS\t" + ProcessId + "        \t" + "Logger" + "\t" + "File closed.",
        Layout = settings.LogCurrentCulture ? LayoutWithCulture : Layout
      };

      var wrapperTarget = new AsyncTargetWrapper
      {
        WrappedTarget = fileTarget,
        TimeToSleepBetweenBatches = 1
      };

      var rule = new LoggingRule("*", wrapperTarget);
      rule.EnableLoggingForLevels(LogLevel.Trace, LogLevel.Fatal);

      return rule;
    }
  }
}
