// Stands in for the gallery service that Api talks to: every route Api calls, with users, accounts and
// albums kept in memory and all storage work done on Azurite through the development account. It encodes
// nothing and finds no tags: items record only their state and size, analyses return empty tag lists.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;

var gate = new object();
var users = new Dictionary<string, string>();
var tokens = new Dictionary<string, string>();
var accounts = new Dictionary<string, Account>();
var storage = CloudStorageAccount.DevelopmentStorageAccount;
var blobs = storage.CreateCloudBlobClient();
var storageUrl = blobs.BaseUri.AbsoluteUri.TrimEnd('/') + "/";
await storage.CreateCloudQueueClient().GetQueueReference("statsc1").CreateIfNotExistsAsync();

IResult Json(JToken json) => Results.Text(json.ToString(), "application/json");
async Task<JObject> Body(HttpContext c) => JObject.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync());
string NewId() => Guid.NewGuid().ToString("N");
bool Free(string name) => Regex.IsMatch(name, "^[A-Za-z0-9-]+$") && !accounts.ContainsKey(name);
IEnumerable<JObject> Items(IEnumerable<Account> owners) => owners.SelectMany(a => a.Albums).SelectMany(x => x["items"]).Cast<JObject>();

Account Mine(HttpContext c, string name) {
	lock (gate)
		return accounts.TryGetValue(name, out var account) && account.Owner == (string)c.Items["user"] ? account : null;
}

JObject Album(Account account, string id) {
	lock (gate)
		return account?.Albums.FirstOrDefault(x => (string)x["id"] == id);
}

async Task<string> WritableContainer(string name) {
	var container = blobs.GetContainerReference(name);
	await container.CreateIfNotExistsAsync();
	return container.GetSharedAccessSignature(new SharedAccessBlobPolicy {
		Permissions = SharedAccessBlobPermissions.Write | SharedAccessBlobPermissions.Create,
		SharedAccessExpiryTime = DateTimeOffset.UtcNow.AddHours(3)
	});
}

async Task<long?> BlobSize(string container, string name) {
	var blob = blobs.GetContainerReference(container).GetBlockBlobReference(name);
	return await blob.ExistsAsync() ? blob.Properties.Length : null;
}

var app = WebApplication.Create(args);
app.UseStaticFiles();

// Routes that Api sends through SendWithAuthentication need a token that Token issued.
app.Use(async (c, next) => {
	var path = c.Request.Path.Value;
	if (path.StartsWith("/api/") && !path.StartsWith("/api/accounts/")) {
		string header = c.Request.Headers.Authorization;
		string user = null;
		lock (gate)
			if (header != null && header.StartsWith("BEARER "))
				tokens.TryGetValue(header.Substring(7), out user);
		if (user == null) {
			c.Response.StatusCode = 401;
			return;
		}
		c.Items["user"] = user;
	}
	await next();
});

app.MapPost("/Token", async (HttpContext c) => {
	var form = await c.Request.ReadFormAsync();
	string user = form["username"], password = form["password"];
	lock (gate) {
		if (form["grant_type"] != "password" || !users.TryGetValue(user, out var known) || known != password)
			return Results.BadRequest();
		var token = NewId();
		tokens[token] = user;
		return Json(new JObject { ["access_token"] = token });
	}
});

app.MapGet("/api/accounts/{account}/isvalide", (string account) => {
	lock (gate)
		return Json(new JObject { ["isValide"] = Free(account) });
});

app.MapPut("/api/accounts/{account}", async (string account, HttpContext c) => {
	var body = await Body(c);
	string user = (string)body["username"], password = (string)body["password"];
	if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(password))
		return Results.BadRequest();
	lock (gate) {
		if (!Free(account))
			return Results.Conflict();
		if (users.TryGetValue(user, out var known) && known != password)
			return Results.StatusCode(403);
		users[user] = password;
		accounts[account] = new Account(user);
	}
	return Results.Ok();
});

app.MapGet("/api/Account/RelatedAccounts", (HttpContext c) => {
	lock (gate)
		return Json(new JArray(accounts.Where(a => a.Value.Owner == (string)c.Items["user"]).Select(a => a.Key)));
});

app.MapGet("/api/Account/{account}/State", (string account, HttpContext c) => {
	var mine = Mine(c, account);
	if (mine == null)
		return Results.NotFound();
	lock (gate)
		return Json(new JObject {
			["name"] = account, ["containers"] = mine.Albums.Count, ["items"] = Items(new[] { mine }).Count(), ["credits"] = mine.Credits
		});
});

app.MapPut("/api/{account}/containers/{name}", (string account, string name, HttpContext c) => {
	var mine = Mine(c, account);
	if (mine == null)
		return Results.NotFound();
	lock (gate) {
		var album = mine.Albums.FirstOrDefault(x => (string)x["name"] == name);
		if (album == null)
			mine.Albums.Add(album = new JObject { ["id"] = NewId(), ["name"] = name, ["items"] = new JArray() });
		return Json(album);
	}
});

app.MapGet("/api/{account}/containers", (string account, HttpContext c) => {
	var mine = Mine(c, account);
	if (mine == null)
		return Results.NotFound();
	var expand = c.Request.Query.ContainsKey("$expand");
	lock (gate)
		return Json(new JObject {
			["value"] = new JArray(mine.Albums.Select(x => expand ? x.DeepClone() : new JObject { ["id"] = x["id"], ["name"] = x["name"] }))
		});
});

app.MapPost("/api/{account}/containers/{id}/$synchronize", async (string account, string id, HttpContext c) => {
	var ids = (await Body(c))["value"].Select(t => (string)t).ToList();
	var album = Album(Mine(c, account), id);
	if (album == null)
		return Results.NotFound();
	lock (gate) {
		var items = (JArray)album["items"];
		if (!ids.Order().SequenceEqual(items.Select(i => (string)i["id"]).Order()))
			return Results.BadRequest();
		var ordered = ids.Select(i => items.First(x => (string)x["id"] == i)).ToList();
		items.Clear();
		ordered.ForEach(items.Add);
		return Json(album);
	}
});

app.MapPut("/api/{account}/containers/{id}/inituploadresources", async (string account, string id, HttpContext c) => {
	var names = (await Body(c))["value"].Select(t => (string)t["name"]).ToList();
	var album = Album(Mine(c, account), id);
	if (album == null)
		return Results.NotFound();
	var added = new JArray();
	lock (gate)
		foreach (var name in names) {
			var item = new JObject { ["id"] = NewId(), ["name"] = name, ["state"] = "uploading" };
			((JArray)album["items"]).Add(item);
			added.Add(new JObject { ["id"] = item["id"], ["name"] = name });
		}
	foreach (var item in added)
		item["sas"] = await WritableContainer(item["id"] + "-o");
	return Json(new JObject { ["storageUrl"] = storageUrl, ["value"] = added });
});

app.MapPut("/api/{account}/encode", async (string account, HttpContext c) => {
	var id = (string)(await Body(c))["id"];
	var mine = Mine(c, account);
	JObject item;
	lock (gate)
		item = mine == null ? null : Items(new[] { mine }).FirstOrDefault(i => (string)i["id"] == id);
	if (item == null)
		return Results.NotFound();
	var size = await BlobSize(id + "-o", (string)item["name"]);
	lock (gate) {
		item["state"] = size == null ? "failed" : "encoded";
		if (size != null)
			item["size"] = size;
	}
	return Results.Ok();
});

app.MapPost("/api/anonymous/longpollingstates", async (HttpContext c) => {
	var ids = (await Body(c))["value"].Select(t => (string)t).ToList();
	for (var waited = Stopwatch.StartNew(); ; await Task.Delay(100)) {
		JArray done;
		lock (gate)
			done = new JArray(Items(accounts.Values)
				.Where(i => ids.Contains((string)i["id"]) && (string)i["state"] is "encoded" or "failed")
				.Select(i => new JObject { ["id"] = i["id"], ["state"] = i["state"] }));
		if (done.Count > 0 || waited.Elapsed.TotalSeconds >= 5)
			return Json(new JObject { ["value"] = done });
	}
});

app.MapPost("/api/{account}/shares", async (string account, HttpContext c) => {
	var album = Album(Mine(c, account), (string)(await Body(c))["containerId"]);
	if (album == null)
		return Results.NotFound();
	var id = NewId();
	return Json(new JObject { ["id"] = id, ["url"] = $"{c.Request.Scheme}://{c.Request.Host}/shares/{id}" });
});

app.MapGet("/api/{account}/credits", (string account, HttpContext c) => {
	var mine = Mine(c, account);
	if (mine == null)
		return Results.NotFound();
	lock (gate)
		return Json(new JObject { ["credits"] = mine.Credits });
});

app.MapPut("/api/{account}/visions", async (string account, HttpContext c) => {
	if (Mine(c, account) == null)
		return Results.NotFound();
	var id = NewId();
	return Json(new JObject { ["id"] = id, ["storageUrl"] = storageUrl, ["sas"] = await WritableContainer(id) });
});

app.MapPost("/api/{account}/visions/{visionId}/analyse", async (string account, string visionId, HttpContext c) => {
	var body = await Body(c);
	var mine = Mine(c, account);
	var size = mine == null ? null : await BlobSize(visionId, (string)body["name"]);
	if (size == null)
		return Results.NotFound();
	var features = body["features"].Select(f => (string)f).ToList();
	lock (gate) {
		if (mine.Credits < features.Count)
			return Results.StatusCode(402);
		mine.Credits -= features.Count;
		return Json(new JObject {
			["name"] = body["name"], ["size"] = size,
			["features"] = new JObject(features.Select(f => new JProperty(f, new JArray()))), ["credits"] = mine.Credits
		});
	}
});

app.Run();

record Account(string Owner) {
	public int Credits { get; set; } = 100;
	public List<JObject> Albums { get; } = new();
}
