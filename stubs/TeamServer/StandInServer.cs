// Stand-in for the management server ("TeamServer") that the agent's clients report to. The real
// server cannot be had; this small ASP.NET Core app, bound to 127.0.0.1, answers the endpoints the
// clients call, for local runs and tests:
// - it decodes what the clients send: gzip bodies (Content-Encoding: gzip), base64 headers
//   (X-Telrario-Header-Encoding: Base64) and base64url path values (agents/v1.0/... routes);
// - it answers server startup with the "serverFeatures" and application create / application
//   activity with the "applicationSettings" of its settings file (settings.json); an application
//   named in "archivedApplications" gets 409; an entry of "answers" ({"path", "status",
//   "retryAfter"}) makes every request whose path starts with "path" get that status;
// - preflight answers with the keys of the messages whose hash (the last comma-separated part of
//   "data") it has not received as a trace's Report-Hash yet, and
//   a '*' after a key when that message's application was not created yet;
// - it keeps every message it received as one JSON file in its messages folder, and lists them at
//   GET /stand-in/messages.
// Start: dotnet run --project stubs/TeamServer -- --port 5080 --messages /tmp/ts-messages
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
        private readonly JsonObject _settings;
        private readonly HashSet<string> _createdApps = new HashSet<string>();
        private readonly HashSet<string> _reportHashes = new HashSet<string>();
        private int _sequence;

        public StandInServer(string messagesDir, string settingsPath)
        {
            _messagesDir = messagesDir;
            Directory.CreateDirectory(messagesDir);
            _settings = JsonNode.Parse(File.ReadAllText(settingsPath)).AsObject();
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
            string settings = Arg("--settings", Path.Combine(AppContext.BaseDirectory, "settings.json"));
            Start(port, messages, settings).WaitForShutdown();
        }

        /// <summary>Builds and starts the stand-in on 127.0.0.1:port (0 picks a free port); the caller stops it.</summary>
        public static WebApplication Start(int port, string messagesDir, string settingsPath)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls("http://127.0.0.1:" + port);
            var app = builder.Build();
            var server = new StandInServer(messagesDir, settingsPath);
            app.Run(server.HandleAsync);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        private async Task HandleAsync(HttpContext context)
        {
            var request = context.Request;
            string path = request.Path.Value ?? "/";
            if (request.Method == "GET" && path == "/stand-in/messages")
            {
                await WriteJson(context, 200, ListMessages());
                return;
            }

            string body = await ReadBody(request);
            var headers = new JsonObject();
            foreach (var header in request.Headers)
            {
                string value = header.Value.ToString();
                if (Base64Headers.Contains(header.Key, StringComparer.OrdinalIgnoreCase)
                    && string.Equals(request.Headers["X-Telrario-Header-Encoding"], "Base64", StringComparison.OrdinalIgnoreCase))
                {
                    value = Encoding.UTF8.GetString(Convert.FromBase64String(value));
                }
                headers[header.Key] = value;
            }

            var message = new JsonObject
            {
                ["method"] = request.Method,
                ["path"] = path,
                ["query"] = request.QueryString.Value,
                ["headers"] = headers,
                ["pathValues"] = new JsonArray(DecodePathValues(path).Select(v => (JsonNode)v).ToArray()),
                ["body"] = ParseBody(body),
            };
            string appName = headers["Application-Name"]?.GetValue<string>();

            var (status, answer) = Answer(request.Method, path, appName, message);
            message["status"] = status;
            Save(message);

            var forced = (_settings["answers"] as JsonArray)?.FirstOrDefault(a => path.StartsWith(a["path"].GetValue<string>(), StringComparison.OrdinalIgnoreCase));
            if (forced != null)
            {
                if (forced["retryAfter"] != null)
                {
                    context.Response.Headers["Retry-After"] = forced["retryAfter"].ToString();
                }
                context.Response.StatusCode = forced["status"].GetValue<int>();
                return;
            }

            if (answer is string text)
            {
                context.Response.StatusCode = status;
                await context.Response.WriteAsync(text);
                return;
            }
            await WriteJson(context, status, (JsonNode)answer);
        }

        private (int, object) Answer(string method, string path, string appName, JsonObject message)
        {
            string lower = path.ToLowerInvariant().TrimEnd('/');
            lock (_createdApps)
            {
                if (lower.EndsWith("/api/ng/servers"))
                {
                    return (200, _settings["serverFeatures"].DeepClone());
                }
                if (lower.EndsWith("/api/ng/applications/create") || lower.EndsWith("/api/ng/activity/application"))
                {
                    if (appName != null && (_settings["archivedApplications"] as JsonArray)?.Any(a => a.GetValue<string>() == appName) == true)
                    {
                        return (409, new JsonObject { ["success"] = false, ["messages"] = new JsonArray("Application archived") });
                    }
                    if (appName != null)
                    {
                        _createdApps.Add(appName);
                    }
                    return (200, _settings["applicationSettings"].DeepClone());
                }
                if (lower.EndsWith("/api/ng/preflight"))
                {
                    return (200, Preflight(message["body"]));
                }
                if (lower.EndsWith("/api/ng/traces") && message["headers"]["Report-Hash"] != null)
                {
                    _reportHashes.Add(message["headers"]["Report-Hash"].GetValue<string>());
                }
                if (lower.Contains("/s/api/dotnet/newer/"))
                {
                    return (200, "false");
                }
                return (200, new JsonObject { ["success"] = true, ["messages"] = new JsonArray() });
            }
        }

        private string Preflight(JsonNode body)
        {
            var wanted = new List<string>();
            foreach (var entry in (body?["messages"] as JsonArray) ?? new JsonArray())
            {
                string hash = entry?["data"]?.ToString()?.Split(',').Last();
                if (hash != null && _reportHashes.Contains(hash))
                {
                    continue;
                }
                string app = entry?["appName"]?.ToString();
                wanted.Add(entry?["key"]?.ToString() + (app != null && !_createdApps.Contains(app) ? "*" : ""));
            }
            return string.Join(",", wanted);
        }

        private static async Task<string> ReadBody(HttpRequest request)
        {
            Stream stream = request.Body;
            if (string.Equals(request.Headers.ContentEncoding, "gzip", StringComparison.OrdinalIgnoreCase))
            {
                stream = new GZipStream(stream, CompressionMode.Decompress);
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

        // agents/v1.0/{kind}/{host}/{serverPath}/... carry base64url values without padding.
        private static IEnumerable<string> DecodePathValues(string path)
        {
            var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int start = Array.IndexOf(segments, "v1.0");
            if (start < 0)
            {
                yield break;
            }
            for (int i = start + 2; i < segments.Length - 1; i++)
            {
                string s = segments[i].Replace('-', '+').Replace('_', '/');
                s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
                string decoded;
                try
                {
                    decoded = Encoding.UTF8.GetString(Convert.FromBase64String(s));
                }
                catch (FormatException)
                {
                    decoded = segments[i];
                }
                yield return decoded;
            }
        }

        private void Save(JsonObject message)
        {
            int n = Interlocked.Increment(ref _sequence);
            string name = string.Join("-", message["path"].GetValue<string>().Split('/', StringSplitOptions.RemoveEmptyEntries).Take(5));
            File.WriteAllText(Path.Combine(_messagesDir, $"{n:D5}-{message["method"]}-{name}.json"), message.ToJsonString());
        }

        private JsonArray ListMessages()
        {
            var list = new JsonArray();
            foreach (string file in Directory.GetFiles(_messagesDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
            {
                list.Add(JsonNode.Parse(File.ReadAllText(file)));
            }
            return list;
        }

        private static async Task WriteJson(HttpContext context, int status, JsonNode node)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync(node?.ToJsonString() ?? "{}");
        }
    }
}
