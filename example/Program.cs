// A caller that publishes photos to an album, against the stand-ins in stubs/:
// bash stubs/run dotnet run --project example -- USER PASSWORD ACCOUNT ALBUM PATH...
using Aldevex.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// Publishes local photos to an album in one run, with every step going through one Api and the
// ApiState it shares with this script. The script first makes sure the account exists and belongs
// to the user. It then loads the albums, finds or creates the named album, and uploads each photo.
// Each photo's encoding is started right after its upload, and the script waits until all of them
// are encoded. Finally it prints a share link, checks for updates and posts a usage count. It
// exits with 2 on too few arguments, 1 when the account is not the user's, and 0 otherwise.
if (args.Length < 5) {
	Console.WriteLine("usage: USER PASSWORD ACCOUNT ALBUM PATH...");
	return 2;
}
var state = new ApiState {
	UserName = args[0], Password = args[1], CreateUserName = args[0], CreatePassword = args[1], CreateAccount = args[2]
};
var api = new Api(state, new LocalAPIEndpoint());

// A true result means the account name is still free, so the account is created only when nobody
// holds it yet.
if (await api.IsAccountValid())
	Console.WriteLine($"Account {args[2]} is free; created: {await api.CreateAccount()}");

// A null reply leaves Accounts null, which the next check turns into exit code 1.
state.Accounts = (await api.GetRelatedAccounts())?.Values<string>().ToList();
if (state.Accounts == null || !state.Accounts.Contains(args[2])) {
	Console.WriteLine($"{args[2]} is not among your accounts: {string.Join(", ", state.Accounts ?? new List<string>())}");
	return 1;
}
// Account is set only after it has been found among the user's accounts.
state.Account = args[2];
Console.WriteLine($"Account state: {(await api.GetAccountState()).ToString(Formatting.None)}");
await api.RefreshContainers();
state.SetInitialized();
Console.WriteLine($"Albums: {state.Containers.Count}; initialized: {state.IsInitialized()}");

var albumId = (await api.CreateContainerIfNotExists(new JObject { ["name"] = args[3] })).Value<string>("id");
Console.WriteLine($"Album {args[3]}: {albumId}");

var files = new List<string>();
foreach (var path in args.Skip(4)) {
	// IsDirectory gives true for a folder, false for a file and null for a missing path. A folder
	// adds only the files directly inside it.
	var isDirectory = Helper.IsDirectory(path);
	if (isDirectory == null)
		Console.WriteLine($"{path} does not exist; skipped");
	else
		files.AddRange(isDirectory == true ? Directory.GetFiles(path) : new[] { path });
}

var resources = await api.InitUploadResource(albumId, files.Select(f => new JObject { ["name"] = Path.GetFileName(f) }));
var uploads = resources["value"].Cast<JObject>().ToList();
for (var i = 0; i < files.Count; i++) {
	// Files and upload entries are paired by index, so the entries are taken in the order the
	// names were sent.
	await api.TriggerEncoding(await api.UploadFile(resources.Value<string>("storageUrl"), uploads[i], files[i]));
	Console.WriteLine($"Uploaded {files[i]}");
}
await api.WaitForEncodingToComplete(uploads.Select(u => u.Value<string>("id")).ToList());
Console.WriteLine($"Encoded: {files.Count} photos");
Console.WriteLine($"Share url: {(await api.GetShareUrl(new JObject { ["containerId"] = albumId })).Value<string>("url")}");

// With a null reply, UpdateVersion stays null.
state.UpdateVersion = (await api.CheckForUpdates())?.Value<string>("version");
Console.WriteLine($"Update version {state.UpdateVersion}; needs updates: {state.NeedUpdates()}");

await api.PostToQueue(new JObject { ["published"] = files.Count });
Console.WriteLine($"Posted usage: {files.Count} photos published");
return 0;
