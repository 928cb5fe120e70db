// Stand-in for the backend API that DrameDor calls through ApiFileService (setting StoneApiUrl), and for
// the public site it opens in the browser (setting Website). Only the routes that the app calls.
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static ApiServer.Backend;

namespace ApiServer;

public static class Api
{
    // ChunkTypeEnum in DrameDor/src/Models/ChunkTypeEnum.cs.
    const int VideoBio = 2, Merchandise = 3;

    // Fields that only the server sets: an upload or update of a stored entity keeps their stored values.
    static readonly string[] serverOwned = { "OwnerId", "Created", "Uploaded", "IsPublished", "PublishedId", "IsChangedSinceLastPublished", "PublishedStreamUrl", "Poster" };

    public static void Map(WebApplication app, Backend backend)
    {
        app.MapGet("api/user", (HttpContext c) => Json(Data(c).User));
        app.MapPost("api/user", async (HttpContext c) =>
        {
            var user = await Body<JObject>(c);
            var d = Data(c);
            lock (d)
            {
                user["UserId"] = d.User["UserId"];
                user["LogoUrl"] = d.User["LogoUrl"];
                d.User = user;
            }
            return Results.Ok();
        });
        // The merchandise image is the user's logo as well. An empty form removes the logo: as HttpClient
        // sends it, it holds one section without headers, which the form reader rejects.
        foreach (var path in new[] { "api/User/Logo", "api/Stripe/Merchandise" })
            app.MapPost(path, async (HttpContext c) =>
            {
                IFormFile image = null;
                try { image = (await c.Request.ReadFormAsync()).Files["Image"]; } catch (InvalidDataException) { }
                var d = Data(c);
                lock (d) d.User["LogoUrl"] = image == null ? null : FileUrl(c, backend.Store(image, ".png"));
                return Results.Ok();
            });

        app.MapGet("api/Project/content", (HttpContext c) =>
        {
            var d = Data(c);
            lock (d) return Json(new JArray(d.Projects.Values.Select(p => new JObject
            {
                ["project"] = p,
                ["sessions"] = new JArray(SessionsOf(d, (Guid)p["ProjectId"]).Select(s => new JObject
                {
                    ["session"] = s,
                    ["chunks"] = new JArray(ChunksOf(d, (Guid)s["SessionId"])),
                })),
            })));
        });

        Entity(app, "Project", d => d.Projects);
        Entity(app, "Session", d => d.Sessions);
        Entity(app, "Chunk", d => d.Chunks);
        app.MapPost("api/Project", async (HttpContext c) => Save(Data(c), d => d.Projects, "ProjectId", await Body<JObject>(c)));
        app.MapPost("api/Session", async (HttpContext c) => Save(Data(c), d => d.Sessions, "SessionId", await Body<JObject>(c)));
        app.MapPost("api/Chunk", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var chunk = JObject.Parse(form["Chunk"]);
            var d = Data(c);
            lock (d) d.Videos[(Guid)chunk["ChunkId"]] = backend.Store(form.Files["Video"], ".mp4");
            return Save(d, d => d.Chunks, "ChunkId", chunk);
        });

        app.MapGet("api/Chunk/FileUri/{id:guid}", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d) return d.Chunks.ContainsKey(id) && d.Videos.TryGetValue(id, out var file) ? Json(FileUrl(c, file)) : Results.NotFound();
        });
        app.MapGet("api/Chunk/VideoBios", (HttpContext c) => Json(new JArray(ChunksOfType(Data(c), VideoBio))));
        app.MapGet("api/Chunk/MerchandiseVideos", (HttpContext c) => Json(new JArray(ChunksOfType(Data(c), Merchandise))));

        // A poster may arrive before its session: it is kept by the session id either way.
        app.MapPost("api/Session/Poster/{id:guid}", async (Guid id, HttpContext c) =>
        {
            var image = (await c.Request.ReadFormAsync()).Files["Image"];
            var d = Data(c);
            lock (d)
            {
                d.Posters[id] = backend.Store(image, ".png");
                if (d.Sessions.TryGetValue(id, out var session))
                    session["Poster"] = FileUrl(c, d.Posters[id]);
            }
            return Results.Ok();
        });
        app.MapGet("api/Session/Poster/{id:guid}", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d) return d.Posters.TryGetValue(id, out var file) ? Json(FileUrl(c, file)) : Results.NotFound();
        });

        app.MapGet("api/Session/{id:guid}/HighlightSections", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d) return Json(d.HighlightSections.GetValueOrDefault(id) ?? new JArray());
        });
        app.MapPut("api/Session/{id:guid}/HighlightSections", async (Guid id, HttpContext c) =>
        {
            var sections = await Body<JArray>(c);
            var d = Data(c);
            lock (d)
            {
                d.HighlightSections[id] = sections;
                Changed(d, id);
            }
            return Results.Ok();
        });

        // Each range is on the session's timeline of chunks in order; every stored chunk file it overlaps is
        // re-encoded once, black and silent over all its ranges, and replaced.
        app.MapPost("api/Session/redact", async (HttpContext c) =>
        {
            var redactions = await Body<List<Tuple<Guid, int, int>>>(c);
            var d = Data(c);
            var ranges = new Dictionary<string, List<string>>();
            lock (d)
                foreach (var (sessionId, startMs, endMs) in redactions)
                {
                    var chunkStart = 0;
                    foreach (var chunk in ChunksOf(d, sessionId))
                    {
                        int duration = (int?)chunk["Duration"] ?? 0, from = Math.Max(startMs - chunkStart, 0), to = Math.Min(endMs - chunkStart, duration);
                        if (from < to && d.Videos.TryGetValue((Guid)chunk["ChunkId"], out var file))
                        {
                            if (!ranges.ContainsKey(file)) ranges[file] = new List<string>();
                            ranges[file].Add(FormattableString.Invariant($"between(t,{from / 1000.0},{to / 1000.0})"));
                        }
                        chunkStart += duration;
                    }
                    Changed(d, sessionId);
                }
            foreach (var (file, between) in ranges)
                await Redact(Path.Combine(backend.FilesFolder, file), string.Join("+", between));
            return Results.Ok();
        });

        app.MapPut("api/Session/{id:guid}/Prepublish", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d)
            {
                if (!d.Sessions.TryGetValue(id, out var session)) return Results.NotFound();
                session["PublishedStreamUrl"] = $"{Base(c)}/stream/{id}";
                return Results.Ok();
            }
        });

        app.MapGet("api/Publish/{id:guid}", (Guid id, HttpContext c) => Publish(Data(c), id, true));
        app.MapPut("api/publish/unpublish/{id:guid}", (Guid id, HttpContext c) => Publish(Data(c), id, false));
        app.MapGet("api/Stream/{id:guid}/html", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d)
                return d.Projects.TryGetValue(id, out var p) && (bool?)p["IsPublished"] == true
                    ? Json(new JObject { ["html"] = $"<iframe src=\"{Base(c)}/widget/{p["PublishedId"]}\" width=\"640\" height=\"360\" frameborder=\"0\" allowfullscreen></iframe>" })
                    : Results.NotFound();
        });

        app.MapPost("api/telemetry/client", async (HttpContext c) =>
        {
            var properties = await Body<Dictionary<string, string>>(c);
            var d = Data(c);
            lock (d) d.Telemetry.Add(properties);
            return Results.Ok();
        });
        app.MapPost("api/Feedback", async (HttpContext c) =>
        {
            var form = await c.Request.ReadFormAsync();
            var feedback = JObject.Parse(form["Feedback"]);
            feedback["Files"] = new JArray(form.Files.Select(f => backend.Store(f, Path.GetExtension(f.FileName))).ToArray());
            var d = Data(c);
            lock (d) d.Feedback.Add(feedback);
            // The app reads the answer as an error text: empty when all went well.
            return Json("");
        });

        app.MapMethods("api/Stream/IsAlive", new[] { "HEAD" }, () => Results.Ok());
        app.MapMethods("api/Stream/AuthCheck", new[] { "HEAD" }, () => Results.Ok());

        // Downloads: the stored files and a session's stream (an M3U list of its chunk videos), no token.
        app.MapGet("files/{name}", (string name) =>
        {
            var path = Path.Combine(backend.FilesFolder, name);
            return File.Exists(path) ? Results.File(path, name.EndsWith(".mp4") ? "video/mp4" : "application/octet-stream", enableRangeProcessing: true) : Results.NotFound();
        });
        app.MapGet("stream/{id:guid}", (Guid id, HttpContext c) =>
        {
            foreach (var d in backend.Users.Values)
                lock (d)
                    if (d.Sessions.ContainsKey(id))
                        return Results.Text("#EXTM3U\n" + string.Concat(ChunkFiles(d, id).Select(f => FileUrl(c, f) + "\n")), "audio/x-mpegurl");
            return Results.NotFound();
        });

        // The public site: a published project's page (also shown as preview and widget) and a user's store.
        foreach (var page in new[] { "public/research", "preview", "widget" })
            app.MapGet(page + "/{publishedId}", (string publishedId, HttpContext c) =>
            {
                foreach (var d in backend.Users.Values)
                    lock (d)
                        foreach (var p in d.Projects.Values.Where(p => (string)p["PublishedId"] == publishedId && (bool?)p["IsPublished"] == true))
                            return Page((string)p["Title"], $"<h1>{Html(p["Title"])}</h1><p>{Html(p["Description"])}</p>" + string.Concat(SessionsOf(d, (Guid)p["ProjectId"]).Select(s =>
                                $"<h2>{Html(s["Title"])}</h2>" + string.Concat(ChunkFiles(d, (Guid)s["SessionId"]).Select(f => Video(c, f))))));
                return Results.NotFound();
            });
        app.MapGet("store/{userId:guid}", (Guid userId, HttpContext c) =>
        {
            if (!backend.Users.TryGetValue(userId, out var d)) return Results.NotFound();
            lock (d)
            {
                var video = ChunksOfType(d, Merchandise).OrderByDescending(ch => (DateTime?)ch["Uploaded"]).FirstOrDefault();
                return Page((string)d.User["UserName"], $"<h1>{Html(d.User["UserName"])}</h1>"
                    + ((string)d.User["LogoUrl"] is string logo ? $"<img src=\"{Html(logo)}\" alt=\"logo\">" : "")
                    + (video != null && d.Videos.TryGetValue((Guid)video["ChunkId"], out var file) ? Video(c, file) : ""));
            }
        });
    }

    static void Entity(WebApplication app, string name, Func<UserData, Dictionary<Guid, JObject>> set)
    {
        app.MapGet($"api/{name}/{{id:guid}}", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d) return set(d).TryGetValue(id, out var e) ? Json(e) : Results.NotFound();
        });
        app.MapDelete($"api/{name}/{{id:guid}}", (Guid id, HttpContext c) =>
        {
            var d = Data(c);
            lock (d) return set(d).Remove(id) ? Results.Ok() : Results.NotFound();
        });
        app.MapPut($"api/{name}", async (HttpContext c) =>
        {
            var e = await Body<JObject>(c);
            var d = Data(c);
            lock (d) if (!set(d).ContainsKey((Guid)e[name + "Id"])) return Results.NotFound();
            return Save(d, set, name + "Id", e);
        });
    }

    /// <summary>Creates or replaces an entity; a session changes with it, or with any of its chunks.</summary>
    static IResult Save(UserData d, Func<UserData, Dictionary<Guid, JObject>> set, string idKey, JObject e)
    {
        lock (d)
        {
            if (set(d).TryGetValue((Guid)e[idKey], out var stored))
            {
                foreach (var key in serverOwned)
                    if (stored.TryGetValue(key, out var value)) e[key] = value;
            }
            else
            {
                e["Uploaded"] = DateTime.UtcNow;
                if (e.ContainsKey("OwnerId")) e["OwnerId"] = d.User["UserId"];
            }
            set(d)[(Guid)e[idKey]] = e;
            Changed(d, (Guid?)e["SessionId"]);
            return Results.Ok();
        }
    }

    static void Changed(UserData d, Guid? sessionId)
    {
        if (sessionId is Guid id && d.Sessions.TryGetValue(id, out var session))
            session["IsChangedSinceLastPublished"] = true;
    }

    static IResult Publish(UserData d, Guid projectId, bool publish)
    {
        lock (d)
        {
            if (!d.Projects.TryGetValue(projectId, out var p)) return Results.NotFound();
            p["IsPublished"] = publish;
            if (publish)
            {
                if (string.IsNullOrEmpty((string)p["PublishedId"])) p["PublishedId"] = Guid.NewGuid().ToString("N");
                foreach (var s in SessionsOf(d, projectId)) s["IsChangedSinceLastPublished"] = false;
            }
            return Results.Ok();
        }
    }

    static async Task Redact(string path, string when)
    {
        var output = path + ".redacted.mp4";
        var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg")
        {
            ArgumentList = { "-y", "-v", "error", "-i", path, "-vf", $"drawbox=w=iw:h=ih:c=black:t=fill:enable='{when}'", "-af", $"volume=0:enable='{when}'", output },
            RedirectStandardError = true,
        });
        var error = await ffmpeg.StandardError.ReadToEndAsync();
        await ffmpeg.WaitForExitAsync();
        if (ffmpeg.ExitCode != 0) throw new InvalidOperationException("ffmpeg failed: " + error);
        File.Move(output, path, true);
    }

    static UserData Data(HttpContext c) => (UserData)c.Items[typeof(UserData)];

    static async Task<T> Body<T>(HttpContext c) => JsonConvert.DeserializeObject<T>(await new StreamReader(c.Request.Body).ReadToEndAsync());

    static IEnumerable<JObject> SessionsOf(UserData d, Guid projectId) =>
        d.Sessions.Values.Where(s => (Guid?)s["ProjectId"] == projectId).OrderBy(s => (int?)s["Index"]);

    static IEnumerable<JObject> ChunksOf(UserData d, Guid sessionId) =>
        d.Chunks.Values.Where(ch => (Guid?)ch["SessionId"] == sessionId).OrderBy(ch => (int?)ch["SegmentIndex"]).ThenBy(ch => (int?)ch["ChunkIndex"]);

    static IEnumerable<JObject> ChunksOfType(UserData d, int type)
    {
        lock (d) return d.Chunks.Values.Where(ch => (int?)ch["ChunkType"] == type).ToList();
    }

    static IEnumerable<string> ChunkFiles(UserData d, Guid sessionId) =>
        ChunksOf(d, sessionId).Select(ch => d.Videos.GetValueOrDefault((Guid)ch["ChunkId"])).Where(f => f != null);

    static string Base(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static string FileUrl(HttpContext c, string file) => $"{Base(c)}/files/{file}";

    static string Html(JToken text) => WebUtility.HtmlEncode((string)text);

    static string Video(HttpContext c, string file) => $"<p><video controls preload=\"metadata\" width=\"640\" src=\"{FileUrl(c, file)}\"></video></p>";
}
