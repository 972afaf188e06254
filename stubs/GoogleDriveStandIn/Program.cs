// Stand-in for Google's Drive v3 service (files list/get/create/update/delete, media download and
// resumable media upload, about.get), the OAuth2 v2 userinfo service and Google's sign-in, on a local
// folder: each item is FOLDER/ID.json (name, mimeType, parents, sharedWithMe, times) and, unless it is a
// folder or a Google Docs type, its content FOLDER/ID.
// Usage: GoogleDriveStandIn PORT FOLDER USER [QUOTA_BYTES]
// On start it stores a token for USER (the options' "user") in the FileDataStore that CloudMounter's
// Google Drive options read; only that token is accepted. POST /standin/throttle?count=N refuses the
// next N content transfers (downloads and upload requests) with 403 rateLimitExceeded.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;

var (port, root, user) = (args[0], Path.GetFullPath(args[1]), args[2]);
var quota = long.Parse(args.ElementAtOrDefault(3) ?? "16106127360");
const string FOLDER = "application/vnd.google-apps.folder";
Directory.CreateDirectory(root);
var token = Guid.NewGuid().ToString("N");
await new FileDataStore("Meltara Software\\CloudMounter\\GDrive.Auth", false).StoreAsync(user, new TokenResponse
{
	AccessToken = token, TokenType = "Bearer", ExpiresInSeconds = 31536000,
	RefreshToken = Guid.NewGuid().ToString("N"), IssuedUtc = DateTime.UtcNow
});

string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
string MetaPath(string id) => Path.Combine(root, id + ".json");
string DataPath(string id) => Path.Combine(root, id);
JsonObject Load(string id) => Regex.IsMatch(id, @"^[\w-]+$") && File.Exists(MetaPath(id))
	? JsonNode.Parse(File.ReadAllText(MetaPath(id))).AsObject() : null;
void Save(string id, JsonObject m) { m["modifiedTime"] = Now(); File.WriteAllText(MetaPath(id), m.ToJsonString()); }
string[] Parents(JsonObject m) => m["parents"]?.AsArray().Select(p => (string)p).ToArray() ?? [];
JsonObject Out(string id, JsonObject m)
{
	var o = m.DeepClone().AsObject();
	o["kind"] = "drive#file";
	o["id"] = id;
	if (File.Exists(DataPath(id))) { o["size"] = new FileInfo(DataPath(id)).Length.ToString(); }
	return o;
}
Task Send(HttpContext c, JsonNode n)
{
	c.Response.ContentType = "application/json";
	return c.Response.WriteAsync(n.ToJsonString());
}
Task Fail(HttpContext c, int code, string reason, string message)
{
	c.Response.StatusCode = code;
	return Send(c, JsonNode.Parse($"{{\"error\":{{\"code\":{code},\"message\":\"{message}\",\"errors\":[{{\"domain\":\"global\",\"reason\":\"{reason}\",\"message\":\"{message}\"}}]}}}}"));
}
void Delete(string id)
{
	foreach (var child in Directory.GetFiles(root, "*.json").Select(Path.GetFileNameWithoutExtension)
		.Where(i => Parents(Load(i)).Contains(id)).ToList()) { Delete(child); }
	File.Delete(MetaPath(id));
	File.Delete(DataPath(id));
}
async Task<JsonObject> Body(HttpContext c)
{
	var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
	return text.Length == 0 ? new JsonObject() : JsonNode.Parse(text).AsObject();
}

if (Load("root") == null)
{
	Save("root", new JsonObject { ["name"] = "My Drive", ["mimeType"] = FOLDER, ["parents"] = new JsonArray(), ["createdTime"] = Now() });
}

var throttle = 0;
var gate = new SemaphoreSlim(1);
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.Services.AddRequestDecompression();
var app = builder.Build();
app.UseRequestDecompression();
app.Urls.Add($"http://127.0.0.1:{port}");
app.Run(async c =>
{
	await gate.WaitAsync();
	try { await Handle(c); } finally { gate.Release(); }
});

async Task Handle(HttpContext c)
{
	var q = c.Request.Query;
	var method = c.Request.Method;
	var path = c.Request.Path.Value.Replace("/drive/v3/", "/");
	if (path == "/standin/throttle") { throttle = int.Parse(q["count"]); return; }
	// A missing or wrong token gets 403 authError here, while Google answers invalid credentials
	// with 401.
	if (c.Request.Headers.Authorization != "Bearer " + token) { await Fail(c, 403, "authError", "Invalid Credentials"); return; }
	if (throttle > 0 && (q["alt"] == "media" || path.StartsWith("/upload"))) { throttle--; await Fail(c, 403, "rateLimitExceeded", "Rate Limit Exceeded"); return; }

	if (path == "/userinfo/v2/me")
	{
		var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(user)))[..20];
		await Send(c, new JsonObject { ["id"] = hash, ["email"] = user, ["name"] = user.Split('@')[0] });
		return;
	}
	if (path == "/about")
	{
		var usage = Directory.GetFiles(root).Where(f => !Path.GetFileName(f).Contains('.')).Sum(f => new FileInfo(f).Length);
		await Send(c, new JsonObject { ["kind"] = "drive#about", ["storageQuota"] = new JsonObject { ["limit"] = quota.ToString(), ["usage"] = usage.ToString() } });
		return;
	}
	if (path == "/files" && method == "GET")
	{
		// Only these two q forms are understood, and any other query gets 400. Drive's files.list
		// accepts its full query language, with other fields, operators and combinations.
		var match = Regex.Match(q["q"].ToString(), @"^(?:'([\w-]+)' in parents|sharedWithMe = true) and trashed = false$");
		if (!match.Success) { await Fail(c, 400, "invalid", "Invalid Value"); return; }
		var all = Directory.GetFiles(root, "*.json").Select(Path.GetFileNameWithoutExtension).Order()
			.Select(i => (i, m: Load(i))).Where(x => match.Groups[1].Success
				? Parents(x.m).Contains(match.Groups[1].Value) : (bool?)x.m["sharedWithMe"] == true).ToList();
		int from = int.Parse(q["pageToken"].FirstOrDefault() ?? "0"), size = int.Parse(q["pageSize"].FirstOrDefault() ?? "100");
		await Send(c, new JsonObject
		{
			["kind"] = "drive#fileList",
			["nextPageToken"] = from + size < all.Count ? (from + size).ToString() : null,
			["files"] = new JsonArray(all.Skip(from).Take(size).Select(x => (JsonNode)Out(x.i, x.m)).ToArray()),
		});
		return;
	}
	if (path == "/files" && method == "POST")
	{
		var m = await Body(c);
		m["parents"] ??= new JsonArray("root");
		if (Parents(m).Any(p => Load(p) == null)) { await Fail(c, 404, "notFound", "File not found"); return; }
		var newId = Guid.NewGuid().ToString("N");
		m["createdTime"] = Now();
		if (!((string)m["mimeType"] ?? "").StartsWith("application/vnd.google-apps.")) { File.WriteAllBytes(DataPath(newId), []); }
		Save(newId, m);
		await Send(c, Out(newId, m));
		return;
	}

	var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
	var id = seg.Length > 1 ? seg[^1] : "";
	var meta = Load(id);
	if (meta == null || seg[^2] != "files") { await Fail(c, 404, "notFound", "File not found: " + id); return; }
	if (seg[0] == "upload" && method != "PUT")
	{
		// Resumable upload start: metadata now, the content follows in PUTs to the session address.
		foreach (var (k, v) in await Body(c)) { meta[k] = v?.DeepClone(); }
		Save(id, meta);
		File.Delete(DataPath(id) + ".part");
		c.Response.Headers.Location = $"http://{c.Request.Host}/upload/drive/v3/files/{id}?uploadType=resumable&upload_id={id}";
		return;
	}
	if (seg[0] == "upload")
	{
		var range = Regex.Match(c.Request.Headers.ContentRange.ToString(), @"bytes (?:(\d+)-(\d+)|\*)/(\d+|\*)");
		var part = DataPath(id) + ".part";
		using (var fs = new FileStream(part, FileMode.OpenOrCreate))
		{
			if (range.Groups[1].Success) { fs.Position = long.Parse(range.Groups[1].Value); await c.Request.Body.CopyToAsync(fs); }
		}
		var end = range.Groups[2].Success ? long.Parse(range.Groups[2].Value) + 1 : 0;
		if (range.Groups[3].Value == "*" || end < long.Parse(range.Groups[3].Value))
		{
			c.Response.StatusCode = 308;
			if (end > 0) { c.Response.Headers["Range"] = $"bytes=0-{end - 1}"; }
			return;
		}
		File.Move(part, DataPath(id), true);
		Save(id, meta);
		await Send(c, Out(id, meta));
		return;
	}
	switch (method)
	{
		case "GET" when q["alt"] == "media":
			if (!File.Exists(DataPath(id))) { await Fail(c, 403, "fileNotDownloadable", "Only files with binary content can be downloaded"); return; }
			await Results.File(DataPath(id), "application/octet-stream", enableRangeProcessing: true).ExecuteAsync(c);
			return;
		case "GET":
			await Send(c, Out(id, meta));
			return;
		case "PATCH":
			foreach (var (k, v) in await Body(c)) { meta[k] = v?.DeepClone(); }
			var parents = Parents(meta).Except(q["removeParents"].ToString().Split(',')).Union(
				q["addParents"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries)).ToArray();
			if (parents.Any(p => Load(p) == null)) { await Fail(c, 404, "notFound", "File not found"); return; }
			meta["parents"] = new JsonArray(parents.Select(p => (JsonNode)p).ToArray());
			Save(id, meta);
			await Send(c, Out(id, meta));
			return;
		case "DELETE":
			Delete(id);
			c.Response.StatusCode = 204;
			return;
	}
	await Fail(c, 405, "badMethod", "Method not allowed");
}

app.Start();
Console.WriteLine("ready");
app.WaitForShutdown();
