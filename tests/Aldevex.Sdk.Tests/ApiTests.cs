/*
 * Runs Api's calls end to end against the service at LocalAPIEndpoint, and checks storage and the
 * queue through the development storage account. Each test makes a fresh user and account under a
 * random name, so tests share no albums, credits or sign-ins. NewAlbum always asks for an album
 * named "Holidays" and sets up one upload entry per photo name. NewPhoto writes a temp file with
 * 16 random bytes. The tests cover sign-in, account creation, albums and their order, uploads and
 * encoding, shares, credits, image analysis, updates and the stats queue.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Aldevex.Sdk.Tests {
	/// <summary>
	/// Api's calls, through the stand-ins that `bash stubs/run dotnet test` starts.
	/// </summary>
	public class ApiTests {
		/// <summary>
		/// Gives "t" followed by the first 12 of 32 hex digits of a new Guid. That is 13 letters
		/// and digits, unique enough that names do not clash between tests or runs.
		/// </summary>
		static string NewName() => "t" + Guid.NewGuid().ToString("N").Substring(0, 12);

		// A new user who owns a new account, signed in on the first authenticated call.
		static async Task<(Api api, ApiState state)> NewAccount() {
			var name = NewName();
			var state = new ApiState {
				CreateAccount = name, CreateUserName = name, CreatePassword = "secret",
				UserName = name, Password = "secret", Account = name
			};
			var api = new Api(state, new LocalAPIEndpoint());
			// Asserting here makes a failed creation stop the test at once, rather than surfacing
			// later as a missing account.
			Assert.True(await api.CreateAccount());
			return (api, state);
		}

		static async Task<(string id, JObject resources)> NewAlbum(Api api, params string[] photos) {
			var id = (await api.CreateContainerIfNotExists(new JObject { ["name"] = "Holidays" })).Value<string>("id");
			// The reply holds one shared "storageUrl" and, under "value", one entry per photo name
			// with its item id.
			return (id, await api.InitUploadResource(id, photos.Select(p => new JObject { ["name"] = p })));
		}

		static string NewPhoto() {
			var path = Path.GetTempFileName();
			File.WriteAllBytes(path, Guid.NewGuid().ToByteArray());
			return path;
		}

		[Fact]
		public async Task SignInFetchesTheTokenOnTheFirstCallAndAWrongPasswordGivesNull() {
			var (api, state) = await NewAccount();
			// Creating the account does not sign in; the header appears only after the first
			// authenticated call.
			Assert.Null(state.AuthenticationHeader);
			Assert.NotNull(await api.GetContainers(false));
			Assert.StartsWith("BEARER ", state.AuthenticationHeader);

			var wrong = new ApiState { UserName = state.UserName, Password = "wrong", Account = state.Account };
			// A wrong password makes GetContainers give null instead of throwing, and no header is
			// stored.
			Assert.Null(await new Api(wrong, new LocalAPIEndpoint()).GetContainers(false));
			Assert.Null(wrong.AuthenticationHeader);
		}

		[Fact]
		public async Task ATakenAccountNameIsNotValid() {
			var name = NewName();
			var api = new Api(new ApiState { CreateAccount = name, CreateUserName = name, CreatePassword = "secret" }, new LocalAPIEndpoint());
			Assert.True(await api.IsAccountValid());
			Assert.True(await api.CreateAccount());
			// Once the name is taken, IsAccountValid turns false and a second CreateAccount
			// reports failure with false.
			Assert.False(await api.IsAccountValid());
			Assert.False(await api.CreateAccount());
		}

		[Fact]
		public async Task RelatedAccountsListsEveryAccountOfTheUser() {
			var (api, state) = await NewAccount();
			// The same user and Api create a second account, so both names must come back; the
			// comparison is sorted, so order does not matter.
			state.CreateAccount = NewName();
			Assert.True(await api.CreateAccount());
			var related = await api.GetRelatedAccounts();
			Assert.Equal(new[] { state.Account, state.CreateAccount }.OrderBy(n => n), related.Values<string>().OrderBy(n => n));
		}

		[Fact]
		public async Task AccountStateCountsTheAccountsAlbums() {
			var (api, state) = await NewAccount();
			await NewAlbum(api, "a.jpg", "b.jpg");
			var accountState = await api.GetAccountState();
			Assert.Equal(state.Account, accountState.Value<string>("name"));
			Assert.Equal(1, accountState.Value<int>("containers"));
			// Items count as soon as their upload is set up, even though no file was uploaded.
			Assert.Equal(2, accountState.Value<int>("items"));
		}

		[Fact]
		public async Task AnAlbumCreatedTwiceIsOneAlbum() {
			var (api, _) = await NewAccount();
			var first = await api.CreateContainerIfNotExists(new JObject { ["name"] = "Holidays" });
			var second = await api.CreateContainerIfNotExists(new JObject { ["name"] = "Holidays" });
			Assert.Equal(first.Value<string>("id"), second.Value<string>("id"));
			Assert.Single(await api.GetContainers(false));
		}

		[Fact]
		public async Task ContainersListItemsOnlyWhenExpandedAndRefreshFillsTheState() {
			var (api, state) = await NewAccount();
			var (id, _) = await NewAlbum(api, "a.jpg");
			// Without expansion an album carries no "items" at all. RefreshContainers stores the
			// expanded albums in state.Containers, items included.
			Assert.Null((await api.GetContainers(false))[0]["items"]);
			Assert.Single((await api.GetContainers(true))[0]["items"]);
			await api.RefreshContainers();
			Assert.Equal(id, state.Containers.Single().Value<string>("id"));
			Assert.Single(state.Containers[0]["items"]);
		}

		[Fact]
		public async Task ReorderContainerPutsTheItemsInTheNewOrder() {
			var (api, _) = await NewAccount();
			var (id, resources) = await NewAlbum(api, "a.jpg", "b.jpg", "c.jpg");
			// With three photos the ids go c, b, a, and the returned album must list its items in
			// exactly that order.
			var reversed = resources["value"].Select(i => i.Value<string>("id")).Reverse().ToList();
			var album = await api.ReorderContainer(id, new JObject { ["value"] = new JArray(reversed) });
			Assert.Equal(reversed, album["items"].Select(i => i.Value<string>("id")));
		}

		[Fact]
		public async Task UploadedPhotosLandInStorageAndAreEncoded() {
			var (api, _) = await NewAccount();
			var (_, resources) = await NewAlbum(api, "a.jpg", "b.jpg");
			var storageUrl = resources.Value<string>("storageUrl");
			var blobs = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudBlobClient();
			foreach (JObject info in resources["value"])
				await api.TriggerEncoding(await api.UploadFile(storageUrl, info, NewPhoto()));
			var ids = resources["value"].Select(i => i.Value<string>("id")).ToList();
			// WaitAsync caps the wait at 30 seconds, so encoding that never finishes fails the
			// test instead of hanging it.
			await api.WaitForEncodingToComplete(ids).WaitAsync(TimeSpan.FromSeconds(30));
			foreach (JObject info in resources["value"])
				Assert.True(await blobs.GetContainerReference(info.Value<string>("id") + "-o").GetBlockBlobReference(info.Value<string>("name")).ExistsAsync());
			Assert.All((await api.GetContainers(true))[0]["items"], i => Assert.Equal("encoded", i.Value<string>("state")));

			// A rejected encode or status request is raised, not taken as started or done.
			var signedOut = new Api(new ApiState { UserName = "nobody", Password = "wrong", Account = "nobody" }, new LocalAPIEndpoint());
			await Assert.ThrowsAsync<HttpRequestException>(() => signedOut.TriggerEncoding((JObject)resources["value"][0]));
			await Assert.ThrowsAsync<HttpRequestException>(() => signedOut.WaitForEncodingToComplete(ids));
		}

		[Fact]
		public async Task TheShareUrlNamesTheShare() {
			var (api, _) = await NewAccount();
			var (id, _) = await NewAlbum(api);
			var share = await api.GetShareUrl(new JObject { ["containerId"] = id });
			// The share URL must end with "/" followed by the share's id.
			Assert.EndsWith("/" + share.Value<string>("id"), share.Value<string>("url"));
		}

		[Fact]
		public async Task ANewAccountHasAHundredCredits() {
			var (api, _) = await NewAccount();
			Assert.Equal(100, (await api.GetComputerVisionCredits()).Value<int>("credits"));
		}

		[Fact]
		public async Task AnAnalysisSpendsACreditPerFeature() {
			var (api, _) = await NewAccount();
			var vision = await api.CreateVision();
			var visionId = vision.Value<string>("id");
			await api.VisionUploadFile(vision.Value<string>("storageUrl"), NewPhoto(), visionId, "photo.jpg", vision.Value<string>("sas"), null);
			// Asking for "tags" and "faces" spends one credit each, so 100 becomes 98. Each
			// requested feature shows up as a key under "features".
			var analysis = await api.Analisys(visionId, null, new JObject { ["name"] = "photo.jpg", ["features"] = new JArray("tags", "faces") });
			Assert.NotNull(analysis["features"]["faces"]);
			Assert.Equal(98, (await api.GetComputerVisionCredits()).Value<int>("credits"));
		}

		[Fact]
		public async Task TheUpdateVersionMakesNeedUpdatesTrue() {
			var state = new ApiState();
			// The version the update address reports must count as newer than CurrentVersion.
			state.UpdateVersion = (await new Api(state, new LocalAPIEndpoint()).CheckForUpdates()).Value<string>("version");
			Assert.True(state.NeedUpdates());
		}

		[Fact]
		public async Task PostedStatsLandOnTheQueue() {
			// The unique marker lets the test find its own message among any left on the queue by
			// earlier runs.
			var marker = Guid.NewGuid().ToString();
			await new Api(new ApiState(), new LocalAPIEndpoint()).PostToQueue(new JObject { ["published"] = 2, ["marker"] = marker });
			var queue = CloudStorageAccount.DevelopmentStorageAccount.CreateCloudQueueClient().GetQueueReference("statsc1");
			// Peeking reads up to 32 messages without removing them from the queue.
			var messages = await queue.PeekMessagesAsync(32);
			Assert.Contains(messages, m => JObject.Parse(m.AsString).Value<string>("marker") == marker);
		}
	}
}
