// Stand-in for the management server ("TeamServer") that the agent's clients report to, for local
// runs and tests: the real server cannot be had. A small ASP.NET Core app bound to 127.0.0.1.
// - It decodes what the clients send: gzip bodies (Content-Encoding: gzip), base64 headers
//   (X-Telrario-Header-Encoding: Base64) and base64url path values (agents/v1.0/... routes).
// - It answers as the clients' requests read the answer: server startup and server activity with
//   200 and the "serverFeatures" of its settings file (a ServerFeatureConfig), application create
//   and application activity with 200 and the "applicationSettings" (an AppCreateResponse), traces,
//   application update and server supplemental data with 204, preflight with the keys of the
//   messages it has not received yet ("*" before a key whose application was not created yet),
//   possible security controls, agents/v1.0 routes/inventory/library-usage/heartbeat/effective-config
//   and telemetry with 200 {"success":true}, the version check with 304 (no newer version), the
//   agent download with 404, any other path with 404.
// - 401/409/429 come only where the settings ask: "apiKey" (a request under /Telrario with another
//   API-Key header gets 401), "archivedApplications" (requests for these applications get 409 with
//   success=false) and "answers" ([{"path", "method"?, "status", "retryAfter"?, "times"?}]: a request
//   whose path starts with "path" gets that status, "times" times or always). The settings file is
//   read again when it changes, so a run may flip these while the stand-in runs.
// - Every message it received is kept as one JSON file in its messages folder and listed at
//   GET /stand-in/messages.
// Start: dotnet run --project stubs/TeamServer -- --port 5080 --messages /tmp/ts-messages [--settings file]
// In-process: StandInServer.Start(port, messagesDir, settingsPath) returns the started WebApplication.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TeamServer.StandIn
{
    public class StandInServer
    {
        private static readonly string[] Base64Headers =
        {
            "Server-Type", "Server-Path", "Server-Name", "Application-Name", "Application-Path", "Application-Version"
        };

        private readonly string _messagesDir;
        private readonly string _settingsPath;
        private readonly object _lock = new object();
        private readonly HashSet<string> _createdApps = new HashSet<string>();
        private readonly HashSet<string> _receivedData = new HashSet<string>();
        private readonly Dictionary<int, int> _answersUsed = new Dictionary<int, int>();
        private JsonObject _settings;
        private DateTime _settingsTime;
        private int _sequence;

        public StandInServer(string messagesDir, string settingsPath)
        {
            _messagesDir = messagesDir;
            _settingsPath = settingsPath;
            Directory.CreateDirectory(messagesDir);
            ReloadSettings();
        }

        public static void Main(string[] args)
        {
            string Arg(string name, string fallback)
            {
                int i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            }

            int port = int.Parse(Arg("--port", Environment.GetEnvironmentVariable("TEAMSERVER_PORT") ?? "5080"));
            string messages = Arg("--messages", Path.Combine(Path.GetTempPath(), "ts-messages"));
            var app = Start(port, messages, Arg("--settings", null));
            Console.WriteLine("TeamServer stand-in on " + string.Join(", ", app.Urls) + ", messages in " + Path.GetFullPath(messages));
            app.WaitForShutdown();
        }

        /// <summary>
        /// Builds and starts the stand-in on http://127.0.0.1:port (0 picks a free port, read it from
        /// the result's Urls); settingsPath null takes the settings.json beside the assembly. The
        /// caller stops it.
        /// </summary>
        public static WebApplication Start(int port, string messagesDir, string settingsPath = null)
        {
            var server = new StandInServer(messagesDir, settingsPath ?? Path.Combine(AppContext.BaseDirectory, "settings.json"));
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            var app = builder.Build();
            app.Run(server.HandleAsync);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private async Task HandleAsync(HttpContext context)
        {
            var request = context.Request;
            string path = request.Path.Value ?? "/";
            if (HttpMethods.IsGet(request.Method) && path.TrimEnd('/') == "/stand-in/messages")
            {
                await WriteAnswer(context.Response, 200, ListMessages());
                return;
            }

            bool base64 = string.Equals(request.Headers["X-Telrario-Header-Encoding"], "Base64", StringComparison.OrdinalIgnoreCase);
            var headers = new JsonObject();
            foreach (var header in request.Headers)
            {
                string value = header.Value.ToString();
                headers[header.Key] = base64 && Base64Headers.Contains(header.Key, StringComparer.OrdinalIgnoreCase) ? Decode(value, false) : value;
            }
            string[] pathValues = DecodePathValues(path);
            var message = new JsonObject
            {
                ["received"] = DateTime.UtcNow.ToString("o"),
                ["method"] = request.Method,
                ["path"] = path,
                ["query"] = request.QueryString.Value,
                ["headers"] = headers,
                ["pathValues"] = new JsonArray(pathValues.Select(v => (JsonNode)v).ToArray()),
                ["body"] = ParseBody(await ReadBody(request)),
            };

            int status;
            object answer;
            string retryAfter;
            lock (_lock)
            {
                if (File.GetLastWriteTimeUtc(_settingsPath) != _settingsTime)
                {
                    ReloadSettings();
                }
                (status, answer, retryAfter) = Answer(request.Method, path, message, pathValues);
            }
            message["status"] = status;
            Save(message);

            if (retryAfter != null)
            {
                context.Response.Headers["Retry-After"] = retryAfter;
            }
            await WriteAnswer(context.Response, status, answer);
        }

        private (int, object, string) Answer(string method, string path, JsonObject message, string[] pathValues)
        {
            string lower = path.ToLowerInvariant().TrimEnd('/');
            var headers = (JsonObject)message["headers"];
            bool agentsApi = lower.Contains("/agents/v1.0/");
            string appName = headers["Application-Name"]?.ToString() ?? (agentsApi && pathValues.Length >= 5 ? pathValues[4] : null);

            var answers = _settings["answers"] as JsonArray ?? new JsonArray();
            for (int i = 0; i < answers.Count; i++)
            {
                var a = answers[i];
                if (path.StartsWith(a["path"].ToString(), StringComparison.OrdinalIgnoreCase)
                    && (a["method"] == null || string.Equals(a["method"].ToString(), method, StringComparison.OrdinalIgnoreCase))
                    && (a["times"] == null || _answersUsed.GetValueOrDefault(i) < a["times"].GetValue<int>()))
                {
                    _answersUsed[i] = _answersUsed.GetValueOrDefault(i) + 1;
                    int forced = a["status"].GetValue<int>();
                    return (forced, BaseResponse(forced < 400, "stand-in answer from its settings"), a["retryAfter"]?.ToString());
                }
            }

            string apiKey = _settings["apiKey"]?.ToString();
            if (apiKey != null && lower.StartsWith("/telrario/") && headers["API-Key"]?.ToString() != apiKey)
            {
                return (401, BaseResponse(false, "Unauthorized"), null);
            }
            if (appName != null && (_settings["archivedApplications"] as JsonArray)?.Any(a => a?.ToString() == appName) == true)
            {
                return (409, BaseResponse(false, "Application " + appName + " is archived"), null);
            }

            if (lower.EndsWith("/api/ng/servers") || lower.EndsWith("/api/ng/activity/server"))
            {
                return (200, _settings["serverFeatures"]?.DeepClone(), null);
            }
            if (lower.EndsWith("/api/ng/applications/create") || lower.EndsWith("/api/ng/activity/application"))
            {
                if (appName != null)
                {
                    _createdApps.Add(appName);
                }
                return (200, _settings["applicationSettings"]?.DeepClone(), null);
            }
            if (lower.EndsWith("/api/ng/preflight"))
            {
                return (200, Preflight(message["body"]), null);
            }
            if (lower.EndsWith("/api/ng/traces"))
            {
                var body = message["body"];
                _receivedData.Add("TRACE|" + appName + "|" + body?["ruleId"] + "," + body?["hash"]);
                return (204, null, null);
            }
            if (lower.EndsWith("/api/ng/update/application") || lower.EndsWith("/s/server"))
            {
                return (204, null, null);
            }
            if (lower.Contains("/s/api/dotnet/newer/"))
            {
                return (304, null, null);
            }
            if (lower.EndsWith("/api/ng/possiblesecuritycontrol") || agentsApi || lower.Contains("/api/v1/telemetry/"))
            {
                return (200, BaseResponse(true, null), null);
            }
            return (404, BaseResponse(false, "The stand-in does not serve " + path), null);
        }

        // The keys of the messages not received yet, e.g. "0,*2": a TRACE's data is "ruleId,hash".
        private string Preflight(JsonNode body)
        {
            var wanted = new List<string>();
            foreach (var entry in body?["messages"] as JsonArray ?? new JsonArray())
            {
                string app = entry?["appName"]?.ToString();
                if (_receivedData.Contains(entry?["code"] + "|" + app + "|" + entry?["data"]))
                {
                    continue;
                }
                wanted.Add((app != null && !_createdApps.Contains(app) ? "*" : "") + entry?["key"]);
            }
            return string.Join(",", wanted);
        }

        private static JsonObject BaseResponse(bool success, string text)
        {
            return new JsonObject { ["success"] = success, ["messages"] = text == null ? new JsonArray() : new JsonArray(text) };
        }

        private void ReloadSettings()
        {
            _settingsTime = File.GetLastWriteTimeUtc(_settingsPath);
            _settings = JsonNode.Parse(File.ReadAllText(_settingsPath)).AsObject();
            _answersUsed.Clear();
        }

        private static async Task<string> ReadBody(HttpRequest request)
        {
            var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            buffer.Position = 0;
            Stream stream = buffer;
            if (request.Headers.ContentEncoding.ToString().Contains("gzip", StringComparison.OrdinalIgnoreCase))
            {
                stream = new GZipStream(buffer, CompressionMode.Decompress);
            }
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return await reader.ReadToEndAsync();
        }

        private static JsonNode ParseBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }
            try
            {
                return JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                return body;
            }
        }

        // agents/v1.0/{routes|applications}/{host}/{serverPath}/{serverType}/{lang}/{appName}[/{appPath}]/{action}
        // carry UTF-8 base64url values without padding.
        private static string[] DecodePathValues(string path)
        {
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int start = Array.IndexOf(segments, "v1.0");
            if (start < 0 || start > 0 && segments[start - 1] != "agents")
            {
                return Array.Empty<string>();
            }
            return segments.Skip(start + 2).Take(Math.Max(0, segments.Length - start - 3))
                .Select(s => Decode(Uri.UnescapeDataString(s), true)).ToArray();
        }

        private static string Decode(string value, bool url)
        {
            string s = url ? value.Replace('-', '+').Replace('_', '/') : value;
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(s));
            }
            catch (FormatException)
            {
                return value;
            }
        }

        private void Save(JsonObject message)
        {
            int n = Interlocked.Increment(ref _sequence);
            var words = message["path"].ToString().Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length < 40).Take(6).Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray()));
            string name = $"{n:D5}-{message["method"]}-{string.Join("-", words)}.json";
            File.WriteAllText(Path.Combine(_messagesDir, name), message.ToJsonString());
        }

        private JsonArray ListMessages()
        {
            var list = new JsonArray();
            foreach (string file in Directory.GetFiles(_messagesDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                var message = JsonNode.Parse(File.ReadAllText(file)).AsObject();
                message["file"] = Path.GetFileName(file);
                list.Add(message);
            }
            return list;
        }

        private static async Task WriteAnswer(HttpResponse response, int status, object answer)
        {
            response.StatusCode = status;
            if (answer is JsonNode node)
            {
                response.ContentType = "application/json";
                await response.WriteAsync(node.ToJsonString());
            }
            else if (answer is string text)
            {
                response.ContentType = "text/plain";
                await response.WriteAsync(text);
            }
        }
    }
}
