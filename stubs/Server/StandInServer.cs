// Stand-in for the sync server that the back end talks to: only the calls that the client makes,
// on timelines kept in memory, and the tag combination list read from a file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ManicTime.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Oblatix.ManicTime.Shared.SystemInformation;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Server
{
    public static class StandInServer
    {
        /// <summary>
        /// Arguments: the port on 127.0.0.1, then the tag combination list file (one combination a
        /// line).
        /// </summary>
        public static void Main(string[] args)
        {
            Create(int.Parse(args[0]), args[1]).Run();
        }

        public static WebApplication Create(int port, string tagCombinationsFile)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            var timelines = new Dictionary<string, ServerTimeline>();

            app.MapGet("/api/timelines/{key}", (string key) =>
            {
                lock (timelines)
                {
                    return timelines.TryGetValue(key, out var timeline) ? Results.Ok(timeline.State()) : Results.NotFound();
                }
            });

            app.MapPost("/api/timelines/{key}/changes", (string key, AddPublicChangesRequest request) =>
            {
                lock (timelines)
                {
                    timelines.TryGetValue(key, out var timeline);
                    if (timeline?.LockKey != null && timeline.LockKey != request.LockKey)
                    {
                        return Results.Conflict($"Timeline '{key}' is locked.");
                    }

                    if (!Equals(timeline?.Changes.LastOrDefault()?.ChangeId, request.ExpectedLastChangeId))
                    {
                        return Results.Conflict($"Timeline '{key}' does not end at '{request.ExpectedLastChangeId}'.");
                    }

                    timeline = timeline ?? (timelines[key] = new ServerTimeline(key, request.SchemaType, request.HomeEnvironmentId));
                    timeline.Changes.AddRange(request.Changes);
                    timeline.LockKey = request.LockKey;
                    return Results.Ok(timeline.State());
                }
            });

            app.MapGet("/api/timelines/{key}/changes", (string key, string after, int max) =>
            {
                lock (timelines)
                {
                    if (!timelines.TryGetValue(key, out var timeline))
                    {
                        return Results.NotFound();
                    }

                    var afterChangeId = RandomSequence.Parse(string.IsNullOrEmpty(after) ? null : after);
                    var start = afterChangeId == null ? 0 : timeline.Changes.FindIndex(c => c.ChangeId.Equals(afterChangeId)) + 1;
                    return start == 0 && afterChangeId != null
                        ? Results.Json<object>(null)
                        : Results.Ok(new { TimelineSynchronizationState = timeline.State(), Changes = timeline.Changes.Skip(start).Take(max) });
                }
            });

            app.MapPost("/api/timelines/{key}/unlock", (string key, string lockKey) =>
            {
                lock (timelines)
                {
                    if (timelines.TryGetValue(key, out var timeline) && timeline.LockKey == lockKey)
                    {
                        timeline.LockKey = null;
                    }

                    return Results.Ok();
                }
            });

            app.MapGet("/api/tagcombinations", (HttpContext context) =>
            {
                var content = File.ReadAllText(tagCombinationsFile);
                var eTag = "\"" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content))).Substring(0, 16) + "\"";
                if (context.Request.Headers.IfNoneMatch.Contains(eTag))
                {
                    return Results.StatusCode(StatusCodes.Status304NotModified);
                }

                context.Response.Headers.ETag = eTag;
                var lines = content.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
                return Results.Ok(new { TagCombinations = lines });
            });

            return app;
        }

        public class AddPublicChangesRequest
        {
            public ChangeLogSchemaType SchemaType { get; set; }
            public string HomeEnvironmentId { get; set; }
            public RandomSequence ExpectedLastChangeId { get; set; }
            public Change[] Changes { get; set; }
            public string LockKey { get; set; }
        }

        private class ServerTimeline
        {
            private readonly string _key;
            private readonly ChangeLogSchemaType _schemaType;
            private readonly string _homeEnvironmentId;

            public List<Change> Changes { get; } = new List<Change>();
            public string LockKey { get; set; }

            public ServerTimeline(string key, ChangeLogSchemaType schemaType, string homeEnvironmentId)
            {
                _key = key;
                _schemaType = schemaType;
                _homeEnvironmentId = homeEnvironmentId;
            }

            public object State()
            {
                return new
                {
                    TimelineKey = _key,
                    TimelineName = _key,
                    HomeEnvironment = new SystemEnvironment { EnvironmentId = _homeEnvironmentId },
                    SchemaType = _schemaType,
                    LastPublicChangeId = Changes.LastOrDefault()?.ChangeId,
                    PrivateChangesExist = false,
                    LastGarbageCollectedChangeId = (RandomSequence)null,
                    IsMaster = true
                };
            }
        }
    }
}
