/*
 * Reads key=value overrides from a local file and answers config lookups from the pairs it loaded.
 * Initialize must run before lookups can hit, because until then the dictionary is empty and
 * TryGetValue misses every key. Initialize finds the file with TryGetOverrideFile, parses it with
 * TryParseOverrideFile, and copies the pairs into the dictionary only when the whole file parses.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using DalteNo.Logs;
using DalteNo.Wrappers;
using NLog;

namespace DalteNo.Configurations.Internals.ValueSources
{
    /// <summary>
    /// Supplies key=value overrides from a "telrario.override" file found next to the application.
    /// When no file is found or it fails to parse, the source stays empty and still reports itself
    /// initialized.
    /// </summary>
    public class OverrideFileValueSource : ValueSource, IOverrideFileValueSource
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(OverrideFileValueSource));
        private const string TelrarioEnvFileName = "telrario.override";

        private readonly IFileWrap _fileWrap;
        /// <summary>
        /// Holds the parsed pairs and is filled only by Initialize; lookups read this dictionary
        /// and nothing else.
        /// </summary>
        private readonly IDictionary<string, string> _overrides = new Dictionary<string, string>();

        public string FilePath { get; protected set; }

        public OverrideFileValueSource(IFileWrap fileWrap)
        {
            _fileWrap = fileWrap;
        }

        public override void Initialize()
        {
            try
            {
                // Any exception from finding, opening or parsing the file, including a duplicate
                // key passed to Dictionary.Add, falls through to the catch below, so the source is
                // skipped and startup continues.
                if (TryGetOverrideFile(out var filePath))
                {
                    if (TryParseOverrideFile(filePath, out var overrides))
                    {
                        Logger.Info(() => $"Found an override file at '{filePath}'. These variables will be sourced.");
                        FilePath = filePath;

                        foreach (var @override in overrides)
                        {
                            _overrides.Add(@override.Key, @override.Value);
                        }
                        Logger.Info(() => $"A total of {_overrides.Count} values were sourced from the override file at '{filePath}'.");
                    }
                    else
                    {
                        Logger.Warn(() => $"Found an override file at '{filePath}', but failed to parse the content. These " +
                                          "variables will be ignored.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn(e, () => $"An exception was handled while initializing the {nameof(OverrideFileValueSource)}. This " +
                                    "source will be ignored.");
            }

            // This is set after both success and failure so that callers waiting for
            // initialization do not block on a missing or broken file.
            IsInitialized = true;
        }

        public override bool TryGetValue(string key, [NotNullWhen(true)] out string value)
        {
            if (_overrides.TryGetValue(key, out value))
            {
                // A key written with no value, such as "KEY=", is stored with an empty string but
                // reported as not found, so lower-priority sources can still supply it.
                return !string.IsNullOrEmpty(value);
            }
            return false;
        }

        private bool TryGetOverrideFile(out string filePath)
        {
            // The directories are checked in order: base directory, then relative search path,
            // then current directory. The first match wins, and null entries, which the relative
            // search path can be, are skipped.
            foreach (var directory in new[] {
                AppDomain.CurrentDomain.BaseDirectory,
                AppDomain.CurrentDomain.RelativeSearchPath,
                System.IO.Directory.GetCurrentDirectory()
            })
            {
                if (directory != null)
                {
                    var overrideFileLocation = System.IO.Path.Combine(directory, TelrarioEnvFileName);
                    if (_fileWrap.Exists(overrideFileLocation))
                    {
                        filePath = overrideFileLocation;
                        return true;
                    }
                }
            }

            filePath = null;
            return false;
        }

        private bool TryParseOverrideFile(string filePath, out Dictionary<string, string> overrides)
        {
            var result = false;
            overrides = new Dictionary<string, string>();
            using (var fileStream = _fileWrap.OpenRead(filePath))
            using (var reader = new System.IO.StreamReader(fileStream))
            {
                while (!reader.EndOfStream)
                {
                    // Blank lines and lines whose trimmed text starts with '#' are treated as
                    // comments and skipped.
                    var text = reader.ReadLine()?.Trim();
                    if (!string.IsNullOrEmpty(text) && !text.StartsWith("#"))
                    {
                        // Splitting at most twice keeps any later '=' in the value, so "A = b=c"
                        // gives key "A" and value "b=c".
                        var parts = text.Split(new [] {'='}, 2);
                        switch (parts.Length)
                        {
                            case 2:
                                overrides.Add(parts[0].Trim(), parts[1].Trim());
                                break;
                            default:
                                // A non-comment line with no '=' makes the whole file invalid, and
                                // the result is discarded even if earlier lines parsed.
                                return false;
                        }
                    }
                }
                result = true;
            }

            return result;
        }
    }
}
