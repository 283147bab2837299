/*
 * Loads key-value overrides from a file named telrario.override and serves them as a value source.
 * The file is looked for in the application base directory, then the relative search path, then
 * the current working directory, and the first match is used. Initialize must run before lookups,
 * because it is the only place the overrides dictionary is filled. If no file is found, the
 * content fails to parse or an exception is thrown, a warning is logged where applicable, no file
 * entries are used, and base initialization still runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using DalteNo.Configurations.Internals.TypeConverters;
using DalteNo.Wrappers;
using NLog;
using DalteNo.Logs;

namespace DalteNo.Configurations.Internals.ValueSources
{
    public class OverrideFileValueSource : ValueSource, IOverrideFileValueSource
    {
        private const string overrideFileName = "telrario.override";

        private readonly IFile _file;

        private readonly IDictionary<string, string> overrides = new Dictionary<string, string>();

        public OverrideFileValueSource(IFile file)
        {
            _file = file;
        }

        public override void Initialize()
        {
            try
            {
                if (TryFindOverrideFile(out var overridePath))
                {
                    if (TryGetFileOverrides(overridePath, out var fileOverrides))
                    {
                        // Reached only after the whole file parsed, so entries are copied all
                        // together or not at all.
                        Logging.LogInfo(() => "Found an override file at '" + overridePath + "'. These variables will be sourced.");

                        foreach (var @override in fileOverrides)
                        {
                            overrides.Add(@override.Key, @override.Value);
                        }

                        Logging.LogInfo(() => $"A total of {this.overrides.Count} values were sourced from the override file at '{overridePath}'.");
                    }
                    else
                    {
                        Logging.LogWarning(() => "Found an override file at '" + overridePath + "', but failed to parse the content. These variables will be ignored.");
                    }
                }
            }
            catch (Exception runtimeException)
            {
                Logging.LogWarning(() => $"An exception was handled while initializing the {nameof(OverrideFileValueSource)}. This source will be ignored. {runtimeException}");
            }

            base.Initialize();
        }

        /// <summary>
        /// A key whose value is empty is reported as absent, so a line like "key=" yields no value.
        /// </summary>
        public bool TryGetValue(string key, out string value)
        {
            return overrides.TryGetValue(key, out value) && !string.IsNullOrEmpty(value);
        }

        private bool TryFindOverrideFile(out string path)
        {
            // RelativeSearchPath can be null; null entries are skipped, and the loop returns on
            // the first existing file.
            var searchPaths = new[] { AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath, Directory.GetCurrentDirectory() };

            foreach (var searchPath in searchPaths)
            {
                if (null != searchPath)
                {
                    path = Path.Combine(searchPath, overrideFileName);

                    if (_file.Exists(path))
                    {
                        return true;
                    }
                }
            }

            path = null;
            return false;
        }

        /// <summary>
        /// Each line is split at its first '=' only, and both sides are trimmed; for example "a =
        /// b=c" gives key "a" and value "b=c". A line without '=', including a blank one, makes the
        /// method return false and rejects the file. A repeated key makes Add throw, which
        /// Initialize catches and logs.
        /// </summary>
        private bool TryGetFileOverrides(string filePath, out Dictionary<string, string> fileOverrides)
        {
            fileOverrides = new Dictionary<string, string>();

            using (var stream = _file.OpenRead(filePath))
            using (var reader = new StreamReader(stream))
            {
                while (!reader.EndOfStream)
                {
                    var line = reader.ReadLine();

                    var result = line?.Split(new[] { '=' }, 2);
                    if (null == result || 2 != result.Length)
                    {
                        return false;
                    }

                    fileOverrides.Add(result[0].Trim(), result[1].Trim());
                }
            }

            return true;
        }
    }
}
