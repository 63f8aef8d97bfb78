// Stand-in for the app's content-sync server. It serves the protocol that BelraVel's ApiService
// speaks (login, logout, settings, downloadurls, systemfiles, tracking, blobs) from its data folder:
// users.json, contents/<content id>/<module folder>/ (each module zipped when served), media/ and
// system-html/. Start: dotnet run --project stubs/ContentSyncServer -- --urls http://127.0.0.1:5080
// (--data DIR reads another data folder). The signed-in tokens are kept in data/tokens.json, so a
// restart keeps the sessions; everything else is kept in memory.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

// Reads the data folder once at start-up into in-memory blobs, each keyed by the MD5 hex of its
// bytes, and answers every route under Base from them. Module zips get file type 3 and media files
// type 2, and each file gives its blob id as both fileid and md5. Authorize turns the Bearer
// header into a user through the token table. Settings and downloadurls offer only the files of
// that user's listed contents and media, while the systemfiles and blob routes ask for no token.
const string Base = "/api/app/v2/";
const string SystemFilesGuid = "c6749b793ad84ff9926f197ae05faa84";

var builder = WebApplication.CreateBuilder(args);
var dataArg = Array.IndexOf(args, "--data");
var dataDir = Path.GetFullPath(dataArg >= 0 && dataArg + 1 < args.Length ? args[dataArg + 1] : Path.Combine(AppContext.BaseDirectory, "data"));
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);

// Blobs by id (the MD5 hex of their bytes), built once at start-up.
var blobs = new Dictionary<string, byte[]>();
string AddBlob(byte[] bytes)
{
    var id = Convert.ToHexStringLower(MD5.HashData(bytes));
    blobs[id] = bytes;
    return id;
}
SyncFile BlobFile(string id, string contentid, string name, string ext, int type, byte[] bytes)
{
    var blobid = AddBlob(bytes);
    return new SyncFile(id, contentid, type == 3 ? id : "", blobid, name, ext, blobid, bytes.Length, type, false);
}

var users = JsonSerializer.Deserialize<List<User>>(File.ReadAllText(Path.Combine(dataDir, "users.json")), jsonOptions)!
    .ToDictionary(u => u.Username);

// Contents: each folder under contents/ is a content, each folder inside it a module.
var contents = new Dictionary<string, Content>();
foreach (var dir in Directory.GetDirectories(Path.Combine(dataDir, "contents")).Order(StringComparer.Ordinal))
{
    var cid = Path.GetFileName(dir);
    var info = JsonSerializer.Deserialize<ContentInfo>(File.ReadAllText(Path.Combine(dir, "content.json")), jsonOptions)!;
    var modules = Directory.GetDirectories(dir).Order(StringComparer.Ordinal)
        .Select(m => BlobFile(cid + "-" + Path.GetFileName(m), cid, Path.GetFileName(m), ".zip", 3, ZipFolder(m)))
        .ToList();
    contents[cid] = new Content(cid, info.Name, info.Beta, cid + "-" + info.Start, modules);
}

// Media: every file under media/, given to users by file name.
var media = Directory.GetFiles(Path.Combine(dataDir, "media")).Order(StringComparer.Ordinal).ToDictionary(
    f => Path.GetFileName(f),
    f => BlobFile("media-" + Path.GetFileNameWithoutExtension(f), "", Path.GetFileNameWithoutExtension(f), Path.GetExtension(f), 2, File.ReadAllBytes(f)));

// System HTML: one zip of system-html/**; its version is its blob id.
var systemHtml = AddBlob(ZipFolder(Path.Combine(dataDir, "system-html")));

var tokensFile = Path.Combine(dataDir, "tokens.json");
var tokens = new ConcurrentDictionary<string, string>(File.Exists(tokensFile)   // auth token -> user name
    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(tokensFile))! : new Dictionary<string, string>());
void SaveTokens()
{
    lock (tokensFile)
    {
        File.WriteAllText(tokensFile, JsonSerializer.Serialize(tokens));
    }
}

Console.WriteLine($"[server] data {dataDir}: {users.Count} users, {contents.Count} contents, {media.Count} media, system html {systemHtml}");

var app = builder.Build();

User? Authorize(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
    {
        return null;
    }
    return tokens.TryGetValue(header[7..].Trim(), out var name) ? users[name] : null;
}

async Task<JsonNode?> ReadBody(HttpRequest req)
{
    try
    {
        return await JsonNode.ParseAsync(req.Body);
    }
    catch (JsonException)
    {
        return null;
    }
}

string BlobUrl(HttpRequest req, string blobid) => $"{req.Scheme}://{req.Host}{Base}blobs/{blobid}";

List<Content> ContentsOf(User u) => u.Contents.Where(contents.ContainsKey).Select(id => contents[id]).ToList();

List<SyncFile> FilesOf(User u) =>
    ContentsOf(u).SelectMany(c => c.Modules).Concat(u.Media.Where(media.ContainsKey).Select(m => media[m])).ToList();

static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

app.MapPost(Base + "login", async (HttpRequest req) =>
{
    var body = await ReadBody(req);
    var name = body?["username"]?.GetValue<string>() ?? "";
    if (!users.TryGetValue(name, out var u) || u.Password != body?["password"]?.GetValue<string>()
        || u.Repappname != body?["repappname"]?.GetValue<string>())
    {
        Console.WriteLine($"[login] refused for '{name}'");
        return Results.Unauthorized();
    }
    var device = body?["device"];
    var token = NewToken();
    tokens[token] = u.Username;
    SaveTokens();
    Console.WriteLine($"[login] {u.Username} signed in, device {device?.ToJsonString() ?? "none"}");
    return Results.Json(new { userid = u.Id, authtoken = token, refreshtoken = NewToken() });
});

app.MapPost(Base + "logout", (HttpRequest req) =>
{
    var u = Authorize(req);
    if (u == null)
    {
        return Results.Unauthorized();
    }
    tokens.TryRemove(req.Headers.Authorization.ToString()[7..].Trim(), out _);
    SaveTokens();
    Console.WriteLine($"[logout] {u.Username} signed out");
    return Results.Json(new { });
});

app.MapGet(Base + "settings", (HttpRequest req) =>
{
    var u = Authorize(req);
    if (u == null)
    {
        return Results.Unauthorized();
    }
    return Results.Json(new
    {
        license = u.License,
        repappname = u.Repappname,
        clientname = u.Clientname,
        username = u.Username,
        email = u.Email,
        startcontents = u.Startcontents,
        contents = ContentsOf(u).Select(c => new { id = c.Id, name = c.Name, beta = c.Beta, startid = c.Startid }),
        files = FilesOf(u),
        systemhtml = systemHtml
    });
});

app.MapPost(Base + "downloadurls", async (HttpRequest req) =>
{
    var u = Authorize(req);
    if (u == null)
    {
        return Results.Unauthorized();
    }
    var files = FilesOf(u).ToDictionary(f => f.id);
    var urls = new Dictionary<string, string>();
    var body = await ReadBody(req);
    foreach (var entry in body?["fileids"]?.AsArray() ?? new JsonArray())
    {
        var id = entry?["id"]?.GetValue<string>();
        if (id != null && files.TryGetValue(id, out var f))
        {
            urls[id] = BlobUrl(req, f.fileid);
        }
    }
    return Results.Json(urls);
});

app.MapGet(Base + "systemfiles/{id}", (string id, HttpRequest req) =>
    id == SystemFilesGuid ? Results.Json(new { url = BlobUrl(req, systemHtml), systemhtml = systemHtml }) : Results.NotFound());

app.MapPost(Base + "tracking", async (HttpRequest req) =>
{
    var u = Authorize(req);
    if (u == null)
    {
        return Results.Unauthorized();
    }
    var body = await ReadBody(req);
    var tag = body?["tag"]?.ToString();
    var data = body?["data"]?.ToString();
    Console.WriteLine($"[tracking] {u.Username} {tag} {data}");
    return Results.Json(new { });
});

app.MapGet(Base + "blobs/{blobid}", (string blobid) =>
    blobs.TryGetValue(blobid, out var bytes) ? Results.Bytes(bytes, "application/octet-stream") : Results.NotFound());

app.Run();

// Zips a folder the same way on every start: entries sorted, relative paths with '/', fixed time.
static byte[] ZipFolder(string dir)
{
    using var ms = new MemoryStream();
    using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
    {
        var paths = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/'))
            .Order(StringComparer.Ordinal);
        foreach (var path in paths)
        {
            var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
            entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(File.ReadAllBytes(Path.Combine(dir, path)));
        }
    }
    return ms.ToArray();
}

record User(string Id, string Username, string Password, string Repappname, string Clientname, string Email,
    string License, string[] Startcontents, string[] Contents, string[] Media);

record ContentInfo(string Name, bool Beta, string Start);

record Content(string Id, string Name, bool Beta, string Startid, List<SyncFile> Modules);

// One entry of the settings' files list; the lower-case names are the wire names.
record SyncFile(string id, string contentid, string moduleid, string fileid, string name, string ext,
    string md5, long length, int type, bool cacheable);
