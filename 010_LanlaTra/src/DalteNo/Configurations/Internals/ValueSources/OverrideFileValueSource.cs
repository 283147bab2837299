using System;
using System.Collections.Generic;
using System.IO;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// A <see cref="ValueSource" /> for configuration values located in the override file.
    /// </summary>
    /// <remarks>
    /// This is only meant for user's who are unable to set environment variables.
    /// 
    /// One way to do so is to place a file called "telrario.override" in the application's base directory
    ///  or current working directory.
    ///  
    /// Note that processing this file is a HUGE security risk and should only be used as a debugging tool!
    /// </remarks>
    public class OverrideFileValueSource : ValueSource
    {
        private const string TelrarioEnvFileName = "telrario.override";

        /// <summary>
        /// The path to the file being used as the source of the overrides.
        /// </summary>
        public string FilePath { get; protected set; }

        private static readonly ILogger Logger = NLogManager.CreateLogger("OverrideFileValueSource");

        private readonly IDictionary<string, string> _overrides = new Dictionary<string, string>();
        private readonly IFileWrap _fileWrap;

        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public OverrideFileValueSource(IFileWrap fileWrap)
        {
            _fileWrap = fileWrap;
        }

        /// <inheritdoc/>
        public override void Initialize()
        {
            // Any failure while finding or reading the file is logged and swallowed, so the source
            // stays usable with no overrides.
            try
            {
                if (TryGetOverrideFile(out var filePath))
                {
                    if (TryParseOverrideFile(filePath, out var overrides))
                    {
                        Logger.Info(() => $"Found an override file at '{filePath}'. These variables will be sourced.");
                        // FilePath stays null unless the file was both found and parsed.
                        FilePath = filePath;

                        foreach (var (key, value) in overrides)
                        {
                            // Add would throw on a repeated key, but the parsed dictionary already
                            // has unique keys and _overrides is filled only here.
                            _overrides.Add(key, value);
                        }

                        Logger.Info(
                            () =>
                                $"A total of {_overrides.Count} values were sourced from the override file at '{filePath}'.");
                    }
                    else
                    {
                        Logger.Warn(
                            () =>
                                $"Found an override file at '{filePath}', but failed to parse the content. " +
                                $"These variables will be ignored.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => "An exception was handled while initializing the OverrideFileValueSource. " +
                                     "This source will be ignored.");
            }

            // Set on every path, including no file, a parse failure or an exception, so callers
            // never wait on a source that found nothing.
            IsInitialized = true;
        }

        private bool TryGetOverrideFile(out string filePath)
        {
            // Order sets priority: the base directory wins over the relative search path, which
            // wins over the working directory. RelativeSearchPath may be null, which the loop
            // skips.
            string[] paths =
            {
                AppDomain.CurrentDomain.BaseDirectory,
                AppDomain.CurrentDomain.RelativeSearchPath,
                Directory.GetCurrentDirectory()
            };

            // Loop through each candidate directory and search for a file named "telrario.override"
            for (var i = 0; i < paths.Length; i++)
            {
                var directory = paths[i];

                if (directory == null)
                {
                    continue;
                }

                var envFilePath = Path.Combine(directory, TelrarioEnvFileName);

                if (!_fileWrap.Exists(envFilePath))
                {
                    continue;
                }

                // The first existing file is used and any later candidates are ignored.
                filePath = envFilePath;
                return true;
            }

            filePath = null;
            return false;
        }

        private bool TryParseOverrideFile(string filePath, out Dictionary<string, string> overrides)
        {
            // Entries are collected locally so that a file rejected part way through adds nothing
            // to _overrides.
            overrides = new Dictionary<string, string>();

            using var fileStream = _fileWrap.OpenRead(filePath);
            using var reader = new StreamReader(fileStream);

            while (!reader.EndOfStream)
            {
                // Remove any leading/trailing whitespace characters or line endings
                var line = reader.ReadLine()?.Trim();

                // Skip blank lines or comments
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                {
                    continue;
                }

                // The limit of 2 splits only on the first '=', so "a=b=c" gives key "a" and value
                // "b=c"; "a=" gives an empty value.
                var keyValuePair = line.Split(new[] { '=' }, 2);

                // A single non-blank, non-comment line without '=' rejects the whole file.
                if (keyValuePair.Length != 2)
                {
                    // Found invalid content
                    return false;
                }

                // A key repeated in the file makes Add throw; Initialize catches that and ignores
                // the whole source.
                overrides.Add(keyValuePair[0].Trim(), keyValuePair[1].Trim());
            }

            return true;
        }
    }
}
