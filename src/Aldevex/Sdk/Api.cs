/*
 * Wraps a JSON web API and blob storage uploads in one class that shares a single HttpClient, a
 * mutable ApiState and several semaphores. Most calls build a URL from the endpoint's BaseUrl and
 * the model's Account and send it through SendWithAuthentication, which fetches a password-grant
 * token when the model reports it is not authenticated. Most of these calls parse a successful
 * body into a JObject or JArray and return null on a non-success status. File uploads go straight
 * to blob storage through URLs assembled from upload info, with at most four uploads of each kind
 * running at once per instance. A few calls (account creation and validity, the update check and
 * queue posting) go out without an Authorization header.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;
using Newtonsoft.Json.Linq;

namespace Aldevex.Sdk
{
    public class Api
    {
        /// <summary>
        /// Holds credentials, the token and its header, the account and the cached containers; the
        /// URL builders read Account and CreateAccount at call time, so changing them redirects the
        /// next request.
        /// </summary>
        private ApiState _model;
        private IAPIEndpoint _endpoint;
        private HttpClient _client;
        /// <summary>
        /// Lets four UploadFile calls run at once per instance; further callers wait asynchronously
        /// until a slot is released.
        /// </summary>
        private readonly SemaphoreSlim _uploadSyncLock = new SemaphoreSlim(4);
        /// <summary>
        /// Kept apart from the regular upload semaphore, so vision uploads and ordinary uploads
        /// each get their own four slots and do not hold each other up.
        /// </summary>
        private readonly SemaphoreSlim _visionUploadSyncLock = new SemaphoreSlim(4);
        /// <summary>
        /// With a count of one this serves as an async mutex, so callers that all find the model
        /// unauthenticated at the same moment lead to one token request, not one each.
        /// </summary>
        private readonly SemaphoreSlim _authenticationSyncLock = new SemaphoreSlim(1);
        /// <summary>
        /// Static, so every instance shares it; each blob upload may run up to three hours in total
        /// and per server call.
        /// </summary>
        private static readonly BlobRequestOptions _defaultRequestOptions = new BlobRequestOptions
        {
            MaximumExecutionTime = TimeSpan.FromMinutes(180),
            ServerTimeout = TimeSpan.FromMinutes(180)
        };

        /// <summary>
        /// The Uri constructor throws if BaseUrl is not an absolute URI. The URL builders append
        /// paths with no separator, so BaseUrl is expected to end in '/': a base "&lt;base&gt;/"
        /// gives "&lt;base&gt;/Token".
        /// </summary>
        public Api(ApiState model, IAPIEndpoint endpoint)
        {
            _model = model;
            _endpoint = endpoint;
            Uri uri = new Uri(_endpoint.BaseUrl);
            _client = new HttpClient {BaseAddress = uri};
            _client.DefaultRequestHeaders.Clear();
            // This keeps connections alive so they can be reused. The lease timeout below still
            // limits how long each one lives.
            _client.DefaultRequestHeaders.ConnectionClose = false;
            _client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // The lease timeout, given in milliseconds, makes pooled connections to this host
            // close and reopen after ten seconds even while they are in use.
            ServicePoint servicePoint = ServicePointManager.FindServicePoint(uri);
            servicePoint.ConnectionLeaseTimeout = 10000; // 10 secs
        }

        /// <summary>
        /// Uses double-checked locking: the outer check skips the semaphore while the token is
        /// valid, and the inner check catches a token that another caller stored while this one
        /// waited. The request must not have been sent before, because HttpClient refuses to send
        /// the same message twice.
        /// </summary>
        public async Task<HttpResponseMessage> SendWithAuthentication(HttpRequestMessage message)
        {
            if (!_model.IsAuthenticated())
            {
                try
                {
                    await _authenticationSyncLock.WaitAsync().ConfigureAwait(false);
                    if (!_model.IsAuthenticated())
                    {
                        var token = await GetAccessToken().ConfigureAwait(false);
                        // The token is stored with the local time it was fetched, so
                        // IsAuthenticated can judge its age. If GetAccessToken returned null, the
                        // stored header is left as it was.
                        _model.SetAuthenticationToken(token, DateTime.Now);
                    }
                }
                finally
                {
                    _authenticationSyncLock.Release();
                }
            }

            // TryAddWithoutValidation skips header parsing, so the model's AuthenticationHeader
            // string is sent exactly as the model formats it.
            message.Headers.TryAddWithoutValidation("Authorization", _model.AuthenticationHeader);
            return await _client.SendAsync(message).ConfigureAwait(false);
        }

        /// <summary>
        /// This and the other URL builders join strings directly and escape nothing, so ids and
        /// names are expected to be safe for use in a URL already.
        /// </summary>
        private string TokenUrl()
        {
            return string.Format("{0}Token", _endpoint.BaseUrl);
        }

        private string RelatedAccountsUrl()
        {
            return string.Format("{0}api/Account/RelatedAccounts", _endpoint.BaseUrl);
        }

        private string AccountStateUrl()
        {
            return string.Format("{0}api/Account/{1}/State", _endpoint.BaseUrl, _model.Account);
        }

        private string IsAccountValidUrl()
        {
            // Uses the model's CreateAccount value rather than Account, as CreateAccountUrl does.
            return string.Format("{0}api/accounts/{1}/isvalide", _endpoint.BaseUrl, _model.CreateAccount);
        }

        private string CreateAccountUrl()
        {
            return string.Format("{0}api/accounts/{1}", _endpoint.BaseUrl, _model.CreateAccount);
        }

        private string ComputerVisionCreditsUrl()
        {
            return string.Format("{0}api/{1}/credits", _endpoint.BaseUrl, _model.Account);
        }

        /// <summary>
        /// A blank name drops the path segment and expand adds a bare $expand query. For example,
        /// name "foo" with expand true gives
        /// "&lt;base&gt;api/&lt;account&gt;/containers/foo?$expand", and "" with false gives
        /// "&lt;base&gt;api/&lt;account&gt;/containers".
        /// </summary>
        private string ContainerUrl(string containerName, bool expand)
        {
            string containerRouteParameter = string.IsNullOrWhiteSpace(containerName) ? "" : string.Format("/{0}", containerName);
            string expandParameter = expand ? "?$expand" : "";
            return string.Format("{0}api/{1}/containers{2}{3}", _endpoint.BaseUrl, _model.Account, containerRouteParameter, expandParameter);
        }

        private string ReorderUrl(string containerId)
        {
            return string.Format("{0}api/{1}/containers/{2}/$synchronize", _endpoint.BaseUrl, _model.Account, containerId);
        }

        private string InitUploadResourcesUrl(string containerId)
        {
            return string.Format("{0}api/{1}/containers/{2}/inituploadresources", _endpoint.BaseUrl, _model.Account, containerId);
        }

        private string TriggerEncodingUrl()
        {
            return string.Format("{0}api/{1}/encode", _endpoint.BaseUrl, _model.Account);
        }

        private string ShareUrl()
        {
            return string.Format("{0}api/{1}/shares", _endpoint.BaseUrl, _model.Account);
        }

        private string EncodingStatusUrl()
        {
            return string.Format("{0}api/anonymous/longpollingstates", _endpoint.BaseUrl);
        }

        /// <summary>
        /// The SAS is appended directly, so it must carry its own leading '?'. For example,
        /// storageUrl "S/", id "42", name "a.mp4" and sas "?token" give "S/42-o/a.mp4?token".
        /// </summary>
        private string UploadUrl(string storageUrl, JObject uploadInfo)
        {
            return storageUrl + uploadInfo.Value<string>("id") + "-o/" + uploadInfo.Value<string>("name") + uploadInfo.Value<string>("sas");
        }
        /// <summary>
        /// Builds "&lt;storageUrl&gt;&lt;visionId&gt;/&lt;fileName&gt;&lt;sas&gt;"; as with
        /// UploadUrl, the storage URL must end in '/' and the sas must start with '?'.
        /// </summary>
        private string VisionUploadUrl(string storageUrl, string visionId, string fileName, string sas)
        {
            return string.Format("{0}{1}/{2}{3}", storageUrl, visionId, fileName, sas);
        }

        private string CreateVisionUrl()
        {
            return string.Format("{0}api/{1}/visions", _endpoint.BaseUrl, _model.Account);
        }
        private string AnalyseUrl(string visionId)
        {
            return string.Format("{0}api/{1}/visions/{2}/analyse/", _endpoint.BaseUrl, _model.Account, visionId);
        }

        /// <summary>
        /// Posts a form-encoded password grant straight through _client, not
        /// SendWithAuthentication, so fetching a token never needs a token itself. A null user name
        /// or password is sent as an empty value, and both are percent-escaped. If the JSON has no
        /// access_token field, the result is null as well.
        /// </summary>
        public async Task<String> GetAccessToken()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, TokenUrl()))
            {
                request.Content = new StringContent($"grant_type=password&username={Uri.EscapeDataString(_model.UserName ?? string.Empty)}&password={Uri.EscapeDataString(_model.Password ?? string.Empty)}", Encoding.UTF8, "application/x-www-form-urlencoded");
                using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return Helper.ToJson(stream).Value<string>("access_token");
                        }
                    }

                }

            }
            // Any non-success status gives null rather than an exception. SendWithAuthentication
            // then keeps the header it had.
            return null;
        }

        /// <summary>
        /// Expects the whole body to be a JSON array, not an object wrapped in "value" like the
        /// container calls.
        /// </summary>
        public async Task<JArray> GetRelatedAccounts()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, RelatedAccountsUrl()))
            {
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJArray(stream) : null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Sent without authentication. A missing or non-boolean-null isValide field, an unparsable
        /// result and a failed status all give false, so false does not tell an invalid account
        /// from a call that failed.
        /// </summary>
        public async Task<bool> IsAccountValid()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, IsAccountValidUrl()))
            {
                using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return (stream != null ? Helper.ToJson(stream)?.Value<bool?>("isValide") : null) ?? false;
                        }
                    }

                }

            }
            return false;

        }

        /// <summary>
        /// Sends the model's CreateUserName and CreatePassword as a JSON body with no Authorization
        /// header; only the success flag is returned and the response body is ignored.
        /// </summary>
        public async Task<bool> CreateAccount()
        {

            JObject bodyPayload = new JObject()
            {
                {"username", _model.CreateUserName},
                {"password", _model.CreatePassword}
            };
            using (var request = new HttpRequestMessage(HttpMethod.Put, CreateAccountUrl()))
            {
                request.Content = new StringContent(bodyPayload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
        }

        /// <summary>
        /// Gets the state object for the model's current Account; null on a failed status.
        /// </summary>
        public async Task<JObject> GetAccountState()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, AccountStateUrl()))
            {
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// The payload's "name" picks the URL: with a name, the PUT goes to
        /// ".../containers/&lt;name&gt;"; with no name or a blank one, it goes to the containers
        /// collection itself. The whole payload is sent as the body.
        /// </summary>
        public async Task<JObject> CreateContainerIfNotExists(JObject payload)
        {
            string containerName = payload.Value<string>("name");
            using (var request = new HttpRequestMessage(HttpMethod.Put, ContainerUrl(containerName, false)))
            {
                request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream): null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Posts the caller's payload to the shares endpoint and returns the parsed reply, or null
        /// on failure.
        /// </summary>
        public async Task<JObject> GetShareUrl(JObject payload)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, ShareUrl()))
            {
                request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {

                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }
            return null;
        }

        // encoding endpoint is using long polling
        public async Task WaitForEncodingToComplete(List<string> idsInput)
        {
            // Changes the caller's list: each id the server returns in "value" is removed, and
            // whatever is left is posted again by a recursive call until the list is empty. For
            // example, ids [a, b, c] with a reply of [{id: b}] leave [a, c] for the next request.
            // An empty list is still posted once, then returns. Each element of the reply must be
            // an object, or the cast throws. A repeated id loses only one copy per reply entry.
            JObject bodyPayload = new JObject()
            {
                {"value", new JArray(idsInput)}
            };
            using (var request = new HttpRequestMessage(HttpMethod.Post, EncodingStatusUrl()))
            {
                request.Content = new StringContent(bodyPayload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream content = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            // A body with no "value" array is treated as empty, so nothing is
                            // removed and every id is posted again.
                            JArray jArray = (content != null ? Helper.ToJson(content)?.Value<JArray>("value") : null) ?? new JArray();
                            foreach (var jToken in jArray)
                            {
                                var itemId = ((JObject)jToken).Value<string>("id");
                                var itemIndex = idsInput.IndexOf(itemId);
                                if (itemIndex != -1)
                                {
                                    idsInput.RemoveAt(itemIndex);
                                }
                            }
                            if (idsInput.Count > 0)
                                await WaitForEncodingToComplete(idsInput);
                            return;
                        }
                    }
                    // An error status leaves the ids pending, so it is raised rather than taken as done.
                    response.EnsureSuccessStatusCode();
                }
            }
        }


        /// <summary>
        /// The model flag makes a call made while a refresh is running return at once, without
        /// waiting for that refresh or its result. On success, Containers is replaced by the body's
        /// "value" array, so a success body without "value" sets it to null.
        /// </summary>
        public async Task RefreshContainers()
        {
            if (_model.IsRefreshingContainers)
                return;
            _model.IsRefreshingContainers = true;
            try
            {
                using (var request = new HttpRequestMessage(HttpMethod.Get, ContainerUrl(string.Empty, true)))
                {
                    using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                    {
                        // A failed status leaves the previous Containers in place.
                        if (response.IsSuccessStatusCode)
                        {
                            using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            {
                                 _model.Containers = stream != null ? Helper.ToJson(stream)?.Value<JArray>("value") : null;
                            }
                        }

                    }

                }
            }
            finally
            {
                // The flag is cleared however the refresh ends, also when the request throws.
                _model.IsRefreshingContainers = false;
            }

        }

        /// <summary>
        /// Sends the same request as RefreshContainers but returns the array to the caller and
        /// leaves the model unchanged; the caller chooses whether to add $expand.
        /// </summary>
        public async Task<JArray> GetContainers(bool expand)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, ContainerUrl(string.Empty, expand)))
            {
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream)?.Value<JArray>("value") : null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Posts the payload to the container's $synchronize route and returns the parsed reply, or
        /// null on failure.
        /// </summary>
        public async Task<JObject> ReorderContainer(string containerId, JObject payload)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, ReorderUrl(containerId)))
            {
                request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Wraps the caller's file descriptors as {"value": [...]} and PUTs them. Unlike most
        /// methods here, it parses the stream without a null check.
        /// </summary>
        public async Task<JObject> InitUploadResource(string containerId, IEnumerable<JObject> fileNames)
        {
            JObject bodyPayload = new JObject()
            {
                {"value", new JArray(fileNames)}
            };
            using (var request = new HttpRequestMessage(HttpMethod.Put, InitUploadResourcesUrl(containerId)))
            {
                request.Content = new StringContent(bodyPayload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return Helper.ToJson(stream);
                        }
                    }

                }

            }

            return null;
        }

        /// <summary>
        /// Sends uploadInfo as the JSON body of a PUT to the account's encode route.
        /// </summary>
        public async Task<JObject> TriggerEncoding(JObject uploadInfo)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Put, TriggerEncodingUrl()))
            {
                request.Content = new StringContent(uploadInfo.ToString(), Encoding.UTF8, "application/json");
                // A rejected request is raised. Otherwise the method returns the same uploadInfo
                // object it was given.
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                }

            }

            return uploadInfo;
        }

        /// <summary>
        /// Waits for one of the four upload slots, then uploads the local file to the blob URL that
        /// UploadUrl builds; the SAS query in that URI serves as the blob's credential. The slot is
        /// released in finally, so a failed upload does not keep it, and upload errors reach the
        /// caller. Returns the info object it was given.
        /// </summary>
        public async Task<JObject> UploadFile(string storageUrl, JObject uploadResourceInfo, string filePath)
        {
            try
            {
                await _uploadSyncLock.WaitAsync().ConfigureAwait(false);
                CloudBlockBlob cloudBlockBlob = new CloudBlockBlob(new Uri(UploadUrl(storageUrl, uploadResourceInfo)));
                await cloudBlockBlob.UploadFromFileAsync(filePath, null, _defaultRequestOptions, null).ConfigureAwait(false);
            }
            finally
            {
                _uploadSyncLock.Release();
            }

            return uploadResourceInfo;

        }

        /// <summary>
        /// Gets the account's credits object; null on a failed status.
        /// </summary>
        public async Task<JObject> GetComputerVisionCredits()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, ComputerVisionCreditsUrl()))
            {
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }
            return null;
        }


        /// <summary>
        /// Works like UploadFile but uses its own semaphore and the URL from VisionUploadUrl, and
        /// returns nothing; upload errors reach the caller after the slot is released.
        /// </summary>
        public async Task VisionUploadFile(string storageUrl, string filePath, string visionId, string fileName, string sas, JObject state)
        {
            try
            {


                await _visionUploadSyncLock.WaitAsync().ConfigureAwait(false);

                CloudBlockBlob cloudBlockBlob = new CloudBlockBlob(new Uri(VisionUploadUrl(storageUrl, visionId, fileName, sas)));
                await cloudBlockBlob.UploadFromFileAsync(filePath, null, _defaultRequestOptions, null).ConfigureAwait(false);
            }
            finally
            {
                _visionUploadSyncLock.Release();

            }


        }

        /// <summary>
        /// PUTs with no body to the account's visions route and returns the parsed reply, or null
        /// on failure.
        /// </summary>
        public async Task<JObject> CreateVision()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Put, CreateVisionUrl()))
            {
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Posts the payload to the analyse route of the given vision and returns the parsed reply,
        /// or null on failure.
        /// </summary>
        public async Task<JObject> Analisys(string visionId, string itemId, JObject payload)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, AnalyseUrl(visionId)))
            {
                request.Content = new StringContent(payload.ToString(), Encoding.UTF8, "application/json");
                using (var response = await SendWithAuthentication(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }

            return null;
        }

        /// <summary>
        /// Sent without authentication to the endpoint's UpdateUrl; a relative UpdateUrl is
        /// resolved against the client's BaseAddress.
        /// </summary>
        public async Task<JObject> CheckForUpdates()
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, _endpoint.UpdateUrl))
            {
                using (var response = await _client.SendAsync(request).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            return stream != null ? Helper.ToJson(stream) : null;
                        }
                    }

                }

            }
            return null;
        }

        /// <summary>
        /// Serializes the payload to JSON, encodes it as UTF-8 bytes, then Base64, and wraps the
        /// result in a QueueMessage XML envelope. For example, an empty object "{}" becomes
        /// MessageText "e30=".
        /// </summary>
        public async Task PostToQueue(JObject payload)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Post, _endpoint.QueueUrl))
            {
                // https://docs.microsoft.com/en-us/rest/api/storageservices/queue-service-rest-api#put-message
                request.Content = new StringContent(
                    $"<QueueMessage><MessageText>{Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.ToString()))}</MessageText></QueueMessage>",
                    Encoding.UTF8,
                    "application/xml");
                // The response is disposed without checking its status, so an HTTP error status is
                // never raised; only transport failures throw.
                using (var response = await _client.SendAsync(request).ConfigureAwait(false)) { }

            }
            return;

        }
    }
}
