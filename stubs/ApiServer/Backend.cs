// Stand-in backend's store: the users that signed in, their access tokens, and per user the entities of
// MainDBEntities.Models as the app sends them (Newtonsoft JSON), kept in memory; uploaded files go to disk.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApiServer;

public class UserData
{
    public JObject User;
    public readonly Dictionary<Guid, JObject> Projects = new(), Sessions = new(), Chunks = new();
    public readonly Dictionary<Guid, JArray> HighlightSections = new();
    // Stored file names: chunk videos by chunk id, posters by session id.
    public readonly Dictionary<Guid, string> Videos = new(), Posters = new();
    public readonly List<Dictionary<string, string>> Telemetry = new();
    public readonly List<JObject> Feedback = new();
}

public class Backend
{
    public string FilesFolder { get; }
    public ConcurrentDictionary<Guid, UserData> Users { get; } = new();
    readonly ConcurrentDictionary<string, UserData> tokens = new();

    public Backend(string filesFolder)
    {
        FilesFolder = Directory.CreateDirectory(filesFolder).FullName;
    }

    /// <summary>The subject of a user name: the same Guid at every sign-in and every start.</summary>
    public static Guid UserId(string userName) => new Guid(MD5.HashData(Encoding.UTF8.GetBytes(userName.ToLowerInvariant())));

    /// <summary>Makes the user's data at the first sign-in and returns a new access token for the API.</summary>
    public string SignIn(string userName)
    {
        var id = UserId(userName);
        var user = Users.GetOrAdd(id, _ => new UserData { User = new JObject { ["UserId"] = id, ["UserName"] = userName } });
        var token = Base64(RandomNumberGenerator.GetBytes(32));
        tokens[token] = user;
        return token;
    }

    /// <summary>The user whose access token the request carries, or null.</summary>
    public UserData UserOf(HttpContext c)
    {
        var header = c.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") && tokens.TryGetValue(header[7..], out var user) ? user : null;
    }

    /// <summary>Saves an upload under a new name and returns that name.</summary>
    public string Store(IFormFile file, string extension)
    {
        var name = Guid.NewGuid().ToString("N") + extension;
        using var stream = File.Create(Path.Combine(FilesFolder, name));
        file.CopyTo(stream);
        return name;
    }

    public static string Base64(byte[] bytes) => Base64Url.EncodeToString(bytes);

    public static IResult Json(JToken token) => Results.Content(token.ToString(Formatting.None), "application/json");

    public static IResult Page(string title, string body) =>
        Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title></head><body>{body}</body></html>", "text/html");
}
