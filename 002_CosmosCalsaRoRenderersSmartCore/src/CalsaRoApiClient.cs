/*
 * Wraps a remote checklist service's HTTP API behind one client object, building one RestSharp
 * client per instance against a base address derived from a server group code. Most calls build a
 * RestRequest and hand it to one of a few private helpers that turn RestSharp's callback-style
 * ExecuteAsync into a Task, differing only in how they treat unsuccessful responses. The group
 * code and both credential forms live in static fields, so every instance shares them, and each
 * rebuild of the RestClient re-applies whichever credential is set. The live-candidates call
 * instead builds a short-lived HttpClient with the same headers so that it can be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using RestSharp;
using RestSharp.Serializers;
using Cosmos.CalsaRo.Api.Models;
using Newtonsoft.Json;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Core.IoC;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class CalsaRoApiClient : ICalsaRoApiClient
    {
        /// <summary>
        /// Base64 of "username:password", shared by all instances; CreateClient and
        /// CreateHttpClient prefer it over the key when both are set.
        /// </summary>
        private static string BasicAuthToken = null;
        /// <summary>
        /// API key sent in the custom header, used only when no basic token is set.
        /// </summary>
        private static string KeyAuthToken = null;
        /// <summary>
        /// Static group code used to build the base address; it stays "invalid" until SetGroupCode
        /// runs, and instances created afterwards pick up the last group set.
        /// </summary>
        private static string _serverGroup = "invalid";

        private string _baseUrl;
        private RestClient _client;
        private IZipHelper _zipHelper;
        /// <summary>
        /// Header name used both for the RestClient default header and for the HttpClient built in
        /// CreateHttpClient, so the key reaches the server the same way on both paths.
        /// </summary>
        private readonly string s_ApiKeyHeaderName = "X-BrandM8-Key";

        /// <summary>
        /// The base address must exist before CreateClient runs, because the RestClient is bound to
        /// it at construction.
        /// </summary>
        public CalsaRoApiClient()
            : base()
        {
            InitBaseUrl();

            CreateClient();

            _zipHelper = Cosmos.CalsaRo.Core.IoC.ServiceLocator.Current.GetInstance<IZipHelper>();
        }

        /// <summary>
        /// Rebuilds _baseUrl from the static group code; the existing RestClient keeps its old
        /// address until CreateClient runs again.
        /// </summary>
        private void InitBaseUrl()
        {
            // Default form: the group code becomes the last path segment under a fixed host.
            _baseUrl = $"https://api.checklists.example/v1/groups/{_serverGroup}";

            // Groups containing "briberix", or exactly "dev", instead get their own subdomain as
            // the host.
            if (_serverGroup.Contains("briberix") || _serverGroup == "dev")
            {
                _baseUrl = $"https://{_serverGroup}.checklists.example/api/v1";
            }
            // Applied last, so the CALSARO_SERVER environment override wins over both forms above.
            _baseUrl = OnServer(_baseUrl);
        }

        /// <summary>
        /// The address as it is, or, when CALSARO_SERVER is set (e.g. http://127.0.0.1:5080), with
        /// its scheme, host and port replaced by that server's.
        /// </summary>
        public static string OnServer(string url)
        {
            var server = Environment.GetEnvironmentVariable("CALSARO_SERVER");
            // The url must be absolute or the Uri constructor throws; because AbsolutePath starts
            // with "/", any path on the override server is discarded and the query of url is
            // dropped.
            return string.IsNullOrEmpty(server) ? url : new Uri(new Uri(server), new Uri(url).AbsolutePath).ToString();
        }

        /// <summary>
        /// Stores the credentials in the shared static field and attaches them to this instance's
        /// client at once; other live instances only see them when they rebuild their client.
        /// </summary>
        public void SetAuth(string username, string password)
        {
            var authToken = $"{username}:{password}";
            // Encoded so AddBasicAuthenticator can later decode it and split on the first colon;
            // the colon inserted here is what guarantees that split yields two parts.
            authToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(authToken));
            BasicAuthToken = authToken;

            AddBasicAuthenticator();
        }

        public void SetAuth(string key)
        {
            // Does not clear an existing basic token, so CreateClient will still prefer basic
            // credentials on a later rebuild.
            KeyAuthToken = key;
            AddKeyAuthenticator();
        }

        /// <summary>
        /// Only clears the static fields; the authenticator or key header already on this
        /// instance's RestClient stays until the client is rebuilt.
        /// </summary>
        public void ClearGlobalAuth()
        {
            BasicAuthToken = null;
            KeyAuthToken = null;
        }

        public Boolean HasAuth
        {
            get
            {
                return (BasicAuthToken != null) || (KeyAuthToken != null);
            }
        }

        /// <summary>
        /// Converts to milliseconds for RestSharp; lost on the next CreateClient, which resets the
        /// timeout to 15 seconds.
        /// </summary>
        public void SetRequestTimeout(int seconds)
        {
            if (_client != null)
                _client.Timeout = seconds * 1000;
        }

        /// <summary>
        /// Changes the group for every instance, then rebuilds this instance's address and client,
        /// re-applying static credentials.
        /// </summary>
        public void SetGroupCode(string g)
        {
            // Strips everything except letters, digits, hyphen and underscore, e.g. "my group!"
            // becomes "mygroup"; a null code throws from Regex.Replace.
            _serverGroup = System.Text.RegularExpressions.Regex.Replace(g, "[^a-zA-Z0-9\\-_]", "");
            InitBaseUrl();

            // A new RestClient is needed because RestClient is bound to its base address when
            // created.
            CreateClient();
        }

        public string GetBaseUrl()
        {
            return _baseUrl;
        }

        /// <summary>
        /// Synchronous variant: only transport errors throw; a non-success status still returns
        /// whatever Data deserialized, possibly null.
        /// </summary>
        private T Execute<T>(RestRequest request) where T : new()
        {
            var response = _client.Execute<T>(request);

            if (response.ErrorException != null)
            {
                throw new ApplicationException("Error retrieving response.  Check inner details for more info.", response.ErrorException);
            }
            return response.Data;
        }

        /// <summary>
        /// Bridges the callback API to a Task; the task faults on a missing response, a transport
        /// error, or any non-success status.
        /// </summary>
        private Task<T> ExecuteAsync<T>(RestRequest request) where T : new()
        {
            var tcs = new TaskCompletionSource<T>();

            _client.ExecuteAsync<T>(request, response =>
            {
                if (response == null)
                {
                    tcs.TrySetException(new ApplicationException("Error retrieving response"));
                }
                else if (response.ErrorException != null)
                {
                    tcs.TrySetException(response.ErrorException);
                }
                else if (!response.IsSuccessful)
                {
                    // The message carries only the status code name, not the response body.
                    tcs.TrySetException(new ApplicationException("Unsuccessful response: " + response.StatusCode.ToString()));
                }
                else
                {
                    tcs.TrySetResult(response.Data);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Like ExecuteAsync, but a non-success status completes normally with the status code and
        /// a default payload, letting callers branch on the code.
        /// </summary>
        private Task<ResponseWithStatus<T>> ExecuteAsyncWrapStatus<T>(RestRequest request) where T : new()
        {
            var tcs = new TaskCompletionSource<ResponseWithStatus<T>>();

            _client.ExecuteAsync<T>(request, response =>
            {
                if (response == null)
                {
                    tcs.TrySetException(new ApplicationException("Error retrieving response"));
                }
                else if (response.ErrorException != null)
                {
                    tcs.TrySetException(response.ErrorException);
                }
                else
                {
                    var responseWithStatus = new ResponseWithStatus<T>(response.StatusCode, response.IsSuccessful ? response.Data : default(T));
                    tcs.TrySetResult(responseWithStatus);
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// Reports the status code for any HTTP response, success or not; only a missing response
        /// or a transport error faults the task.
        /// </summary>
        private System.Threading.Tasks.Task<System.Net.HttpStatusCode> ExecuteAsyncReturnStatus(RestRequest request)
        {
            var tcs = new TaskCompletionSource<HttpStatusCode>();

            _client.ExecuteAsync(request, response =>
            {
                if (response == null)
                {
                    tcs.TrySetException(new ApplicationException("Error retrieving response"));
                    return;
                }
                if (response.ErrorException != null)
                {
                    tcs.TrySetException(response.ErrorException);
                    return;
                }
                tcs.TrySetResult(response.StatusCode);
            });

            return tcs.Task;
        }

        /// <summary>
        /// Runs DownloadData synchronously on the caller's thread and returns an already completed
        /// task; the client is only passed as the task's state object, and exceptions are thrown
        /// directly rather than stored in the task.
        /// </summary>
        private System.Threading.Tasks.Task<byte[]> DownloadDataAsync(RestRequest request)
        {
            TaskCompletionSource<byte[]> tcs = new TaskCompletionSource<byte[]>(_client);
            tcs.SetResult(_client.DownloadData(request));
            return tcs.Task;
        }

        /// <summary>
        /// Resolves through ExecuteAsync, so bad credentials that come back as an error status
        /// fault the task instead of returning a null response.
        /// </summary>
        public System.Threading.Tasks.Task<AuthResponse> PostAuthRequest(AuthRequest authdetails)
        {
            // We need to post our username / password in the body of the request
            var request = new RestRequest(Method.POST);

            request.Resource = "users/authenticate";
            request.RequestFormat = DataFormat.Json;
            request.AddBody(authdetails);

            return ExecuteAsync<AuthResponse>(request);
        }

        public Task<AuthResponse> PostAuthRequestByHash(AuthRequestByHash authdetails)
        {
            // We need to post our username / password in the body of the request
            var request = new RestRequest(Method.POST);

            request.Resource = "users/authenticatehash";
            request.RequestFormat = DataFormat.Json;
            request.AddBody(authdetails);

            return ExecuteAsync<AuthResponse>(request);
        }

        /// <summary>
        /// The three GetUser overloads share one route and differ only in whether an id, a Guid or
        /// a name fills the segment.
        /// </summary>
        public System.Threading.Tasks.Task<User> GetUser(int id)
        {
            var request = new RestRequest();
            request.Resource = "users/{userid}";
            request.AddParameter("userid", id, ParameterType.UrlSegment);
            return ExecuteAsync<User>(request);
        }

        public System.Threading.Tasks.Task<User> GetUser(Guid userGuid)
        {
            var request = new RestRequest();
            request.Resource = "users/{userid}";
            request.AddParameter("userid", userGuid, ParameterType.UrlSegment);
            return ExecuteAsync<User>(request);
        }

        public System.Threading.Tasks.Task<User> GetUser(string username)
        {
            var request = new RestRequest();
            request.Resource = "users/{name}";
            request.AddParameter("name", username, ParameterType.UrlSegment);
            return this.ExecuteAsync<User>(request);
        }

        public System.Threading.Tasks.Task<List<Store>> GetUserStores(int id)
        {
            var request = new RestRequest();
            request.Resource = "users/{userid}/stores";
            request.AddParameter("userid", id, ParameterType.UrlSegment);
            return ExecuteAsync<List<Store>>(request);
        }

        public System.Threading.Tasks.Task<List<Store>> GetStores()
        {
            var request = new RestRequest();
            request.Resource = "stores";
            return ExecuteAsync<List<Store>>(request);
        }

        /// <summary>
        /// GET form with a 5-second per-request timeout, shorter than the client's 15-second
        /// default.
        /// </summary>
        public System.Threading.Tasks.Task<CacheableCandidatesResponse> GetCacheableCandidatesAsync(int userId, int storeId)
        {
            var request = new RestRequest();
            request.Timeout = 5000;
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/cacheablecandidates";
            request.AddParameter("user", userId, ParameterType.QueryString);
            request.AddParameter("store", storeId, ParameterType.QueryString);
            return ExecuteAsync<CacheableCandidatesResponse>(request);
        }

        /// <summary>
        /// POST form that sends the already stored published ids as the JSON body, with a longer
        /// 8-second timeout.
        /// </summary>
        public System.Threading.Tasks.Task<CacheableCandidatesResponse> GetCacheableCandidatesAsync(int userId, int storeId, List<Guid> storedPublishedIds)
        {
            var request = new RestRequest(Method.POST);
            request.Timeout = 8000;
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/cacheablecandidates";
            request.AddParameter("user", userId, ParameterType.QueryString);
            request.AddParameter("store", storeId, ParameterType.QueryString);
            request.AddBody(storedPublishedIds);
            return ExecuteAsync<CacheableCandidatesResponse>(request);
        }

        /// <summary>
        /// Same query parameters, but posts a full request object to the "cacheablecandidates2"
        /// route.
        /// </summary>
        public System.Threading.Tasks.Task<CacheableCandidatesResponse> GetCacheableCandidatesAsync(int userId, int storeId, CacheableCandidatesRequest cacheReq)
        {
            var request = new RestRequest(Method.POST);
            request.Timeout = 8000;
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/cacheablecandidates2";
            request.AddParameter("user", userId, ParameterType.QueryString);
            request.AddParameter("store", storeId, ParameterType.QueryString);
            request.AddBody(cacheReq);
            return ExecuteAsync<CacheableCandidatesResponse>(request);
        }

        /// <summary>
        /// The published id is converted to a string before it fills the route segment.
        /// </summary>
        public System.Threading.Tasks.Task<CacheableChecklist> GetCacheableChecklist(Guid pubId, int userId, int storeId)
        {
            var request = new RestRequest();
            request.Resource = "checklists/precache/{pubid}";
            request.Timeout = 5000;
            request.AddParameter("pubid", pubId.ToString(), ParameterType.UrlSegment);
            request.AddParameter("user", userId, ParameterType.QueryString);
            request.AddParameter("store", storeId, ParameterType.QueryString);
            return ExecuteAsync<CacheableChecklist>(request);
        }

        /// <summary>
        /// Builds an HttpClient carrying the same accept, credential, user-agent and language
        /// headers as the RestClient; the caller owns and must dispose it.
        /// </summary>
        public HttpClient CreateHttpClient()
        {
            var apiClientHelper = ServiceLocator.Current.GetInstance<IApiClientHelper>();
            var retryHandler = apiClientHelper.CreateHttpClientMessageHandler();
            // TimeoutHandler is the outermost handler and wraps the handler from the helper, so
            // its timeout covers every attempt that inner handler makes.
            var handler = new TimeoutHandler { InnerHandler = retryHandler};
            var httpClient = new HttpClient(handler);

            httpClient.DefaultRequestHeaders.Accept.Clear();
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Same precedence as CreateClient: basic credentials win and the key header is added
            // only when no basic token is set.
            if (!string.IsNullOrEmpty(BasicAuthToken))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", BasicAuthToken);
            }
            else
            if (!string.IsNullOrEmpty(KeyAuthToken))
            {
                httpClient.DefaultRequestHeaders.Add(s_ApiKeyHeaderName, KeyAuthToken);
            }

            // Copies the RestClient's user agent, so _client must already exist; the constructor
            // guarantees that.
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(_client.UserAgent);
            httpClient.DefaultRequestHeaders.Add("Accept-Language", apiClientHelper.UsersDeviceLanguageCode);
            return httpClient;
        }

        public async System.Threading.Tasks.Task<LiveCandidatesResponse> GetLiveCandidatesAsync(int userId, int storeId, DateTime? searchTimeUtc, Guid? requestId, CancellationToken cancellationToken)
        {
            //https://restsharp.dev/v107/#cancellation-support
            // this MUST be an httpclient to support cancellation support and we use HttpRequestMessage because of the ability to set the HttpRequestMessage.SetTimeout()
            using (var client = CreateHttpClient())
            {
                // Since we are using HttpRequestMessage , set the timeout to Infinite since we are using cancellation.
                client.Timeout = Timeout.InfiniteTimeSpan;

                // The URL is assembled by hand from _baseUrl because this path bypasses RestSharp;
                // _baseUrl already includes any CALSARO_SERVER override.
                string url = $"{_baseUrl}/checklists/candidates?user={userId}&store={storeId}";
                if (searchTimeUtc.HasValue)
                    url += $"&utctime={searchTimeUtc.Value.ToString("u")}";
                if (requestId.HasValue)
                    url += $"&requestid={requestId.Value.ToString()}";

                // A TimeoutException from the handler chain becomes a WebException with Timeout
                // status, while cancellation is rethrown unchanged so callers can tell the two
                // apart.
                try
                {
                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                    // With HttpClient.Timeout infinite, this 30-second per-request value and the
                    // cancellation token are the only limits on the call.
                    httpRequestMessage.SetTimeout(TimeSpan.FromSeconds(30));

                    var response = await client.SendAsync(httpRequestMessage, cancellationToken).ConfigureAwait(false);
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return JsonConvert.DeserializeObject<LiveCandidatesResponse>(json);
                    }
                    else
                    {
                        // Any non-success status becomes a plain Exception carrying the status
                        // code and reason phrase; the body is not read.
                        throw new Exception($"Server Error Response: {response.StatusCode}, {response.ReasonPhrase}");
                    }
                }
                catch (TimeoutException){ throw new WebException("Timeout", WebExceptionStatus.Timeout); }
                catch (OperationCanceledException) { throw; }
            }
        }

        /// <summary>
        /// POSTs with an empty body string; the query string carries user and store, and the JSON
        /// result describes the started run.
        /// </summary>
        public Task<LiveQuestionare> StartLive(Guid pubid, int userId, int storeId)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/candidates/{pubid}";
            request.AddParameter("pubid", pubid, ParameterType.UrlSegment);
            request.AddParameter("user", userId, ParameterType.QueryString);
            request.AddParameter("store", storeId, ParameterType.QueryString);
            request.AddBody("");  // Required Null Content
            return ExecuteAsync<LiveQuestionare>(request);
        }

        public Task<LiveQuestionare> GetLive(Guid liveid, bool getChecklistData)
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}";
            request.AddParameter("liveid", liveid, ParameterType.UrlSegment);
            // When checklist data is not wanted, only the source=status parameter is added;
            // otherwise the request has no query string.
            if (getChecklistData == false)
                request.AddParameter("source", "status", ParameterType.QueryString);
            return ExecuteAsync<LiveQuestionare>(request);
        }

        public Task<StartIncludedChecklistResponse> StartIncluded(Guid parentLiveId, IncludedChecklistRequest startReq)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/included";
            request.AddParameter("liveid", parentLiveId, ParameterType.UrlSegment);
            request.AddBody(startReq);
            return ExecuteAsync<StartIncludedChecklistResponse>(request);
        }

        /// <summary>
        /// Sends the same request as StartIncluded, but a non-success status is returned with the
        /// code instead of faulting the task.
        /// </summary>
        public Task<ResponseWithStatus<StartIncludedChecklistResponse>> StartIncluded2(Guid parentLiveId, IncludedChecklistRequest startReq)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/included";
            request.AddParameter("liveid", parentLiveId, ParameterType.UrlSegment);
            request.AddBody(startReq);
            return ExecuteAsyncWrapStatus<StartIncludedChecklistResponse>(request);
        }

        /// <summary>
        /// The XML goes through the zip helper and the zipped result is the body; the caller gets
        /// the HTTP status, which may be an error code rather than an exception.
        /// </summary>
        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> SaveLive(Guid liveId, string checklistXml, Guid userGuid)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/save";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            request.AddParameter("userguid", userGuid, ParameterType.QueryString);
            var zippedXml = _zipHelper.ZipString(checklistXml);
            request.AddBody(zippedXml);
            return ExecuteAsyncReturnStatus(request);
        }

        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> FinishLive(Guid liveId, string checklistXml, Guid userGuid)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/finish";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            request.AddParameter("userguid", userGuid, ParameterType.QueryString);
            var zippedXml = _zipHelper.ZipString(checklistXml);
            request.AddBody(zippedXml);
            return ExecuteAsyncReturnStatus(request);
        }

        /// <summary>
        /// All ids and the UTC date arrive as strings and are passed through unchanged.
        /// </summary>
        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> StartOfflineLive(string publishedIdStr, string liveIdStr, string userGuidStr, int storeId, string liveDateUtcStr)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/candidates/{pubid}/offline";
            request.AddParameter("pubid", publishedIdStr, ParameterType.UrlSegment);
            request.AddParameter("liveid", liveIdStr, ParameterType.QueryString);
            request.AddParameter("userguid", userGuidStr, ParameterType.QueryString);
            request.AddParameter("storeid", storeId, ParameterType.QueryString);
            request.AddParameter("liveutc", liveDateUtcStr, ParameterType.QueryString);
            request.AddBody("");  // Required Null Content
            return ExecuteAsyncReturnStatus(request);
        }

        /// <summary>
        /// Mirrors FinishLive with extra store, published-id and date parameters; the XML is zipped
        /// the same way.
        /// </summary>
        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> FinishOfflineLive(Guid liveId, string checklistXml, Guid userGuid, int storeId, string publishedIdStr, string liveDateUtcStr)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/finishoffline";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            request.AddParameter("userguid", userGuid, ParameterType.QueryString);
            request.AddParameter("storeid", storeId, ParameterType.QueryString);
            request.AddParameter("publishedid", publishedIdStr, ParameterType.QueryString);
            request.AddParameter("liveutc", liveDateUtcStr, ParameterType.QueryString);

            var zippedXml = _zipHelper.ZipString(checklistXml);
            request.AddBody(zippedXml);
            return ExecuteAsyncReturnStatus(request);
        }

        /// <summary>
        /// Fire-and-forget: the response and any error are ignored, and the method returns before
        /// the request completes.
        /// </summary>
        public void CancelLive(Guid liveId, Guid userGuid)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/cancel";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            request.AddParameter("userguid", userGuid, ParameterType.QueryString);
            request.AddBody("");  // Required Null Content

            _client.ExecuteAsync(request, response => { });
        }

        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> FinishIncluded(Guid liveId, IncludedChecklistRequest finishReq)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/included/{liveid}/finish";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            // Replaces the caller's ChecklistData with its zipped form in place, so the object no
            // longer holds the original text after this call.
            finishReq.ChecklistData = _zipHelper.ZipString(finishReq.ChecklistData);
            request.AddBody(finishReq);
            return ExecuteAsyncReturnStatus(request);
        }

        /// <summary>
        /// Unlike FinishIncluded, the offline included calls send the checklist data unzipped and
        /// report the status code.
        /// </summary>
        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> StartOfflineIncluded(Guid liveId, OfflineIncludedChecklistRequest startReq)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/included/{liveid}/startoffline";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            startReq.ChecklistData = startReq.ChecklistData; // do not zip
            startReq.ParentChecklistData = startReq.ParentChecklistData;
            request.AddBody(startReq);
            return ExecuteAsyncReturnStatus(request);
        }

        public System.Threading.Tasks.Task<System.Net.HttpStatusCode> FinishOfflineIncluded(Guid liveId, OfflineIncludedChecklistRequest finishReq)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/included/{liveid}/finishoffline";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            finishReq.ChecklistData = finishReq.ChecklistData; // do not zip
            finishReq.ParentChecklistData = finishReq.ParentChecklistData;
            request.AddBody(finishReq);
            return ExecuteAsyncReturnStatus(request);
        }

        public Task<List<Photo>> GetPhotos(Guid liveId)
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/photos";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            return ExecuteAsync<List<Photo>>(request);
        }

        /// <summary>
        /// Uses the same route as GetPhotos, but the step and question query values select one
        /// photo's raw bytes, fetched synchronously through DownloadDataAsync.
        /// </summary>
        public Task<byte[]> GetLivePhotoData(Guid liveId, Guid stepId, Guid questionId)
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "checklists/live/{liveid}/photos";
            request.AddParameter("liveid", liveId, ParameterType.UrlSegment);
            request.AddParameter("stepid", stepId, ParameterType.QueryString);
            request.AddParameter("questionid", questionId, ParameterType.QueryString);
            return DownloadDataAsync(request);
        }

        /// <summary>
        /// Uploads the bytes as a multipart file named "stepId:questionId", with the content type
        /// also sent in an ImageType header; the result is a deserialized photo list.
        /// </summary>
        public System.Threading.Tasks.Task<List<Photo>> PostLivePhotoData(Photo photo, byte[] photoData)
        {
            if (photoData == null)
                throw new ArgumentNullException("photoData");

            var request = new RestRequest(Method.POST);
            request.Resource = "checklists/live/{liveid}/photos";
            request.AddParameter("liveid", photo.LiveId, ParameterType.UrlSegment);
            request.AddHeader("ImageType", photo.ContentType);
            request.AddFile("photo", photoData, string.Format("{0}:{1}", photo.StepId, photo.QuestionId), photo.ContentType);
            return ExecuteAsync<List<Photo>>(request);
        }

        public System.Threading.Tasks.Task<PushDevice> RegisterDevice(PushDeviceRegisterRequest reg)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "pushdevices/register";
            request.AddBody(reg);
            return ExecuteAsync<PushDevice>(request);
        }

        /// <summary>
        /// Fire-and-forget counterpart of RegisterDeviceAtStoreAsync; failures go unseen.
        /// </summary>
        public void RegisterDeviceAtStore(PushDeviceRegisterRequest reg)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "pushdevices/storeregister";
            request.AddBody(reg);

            _client.ExecuteAsync(request, response => { });
        }

        /// <summary>
        /// Same request as RegisterDeviceAtStore, but the caller receives the status code.
        /// </summary>
        public Task<HttpStatusCode> RegisterDeviceAtStoreAsync(PushDeviceRegisterRequest reg)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "pushdevices/storeregister";
            request.AddBody(reg);

            return ExecuteAsyncReturnStatus(request);
        }

        /// <summary>
        /// Fire-and-forget, like RegisterDeviceAtStore.
        /// </summary>
        public void UnregisterDevice(PushDeviceRegisterRequest reg)
        {
            var request = new RestRequest(Method.POST);
            request.RequestFormat = DataFormat.Json;
            request.Resource = "pushdevices/unregister";
            request.AddBody(reg);

            _client.ExecuteAsync(request, response => { });
        }

        public System.Threading.Tasks.Task<AppVersion> GetVersion(string platform, string currentversion)
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "application/version";
            request.AddParameter("platform", platform, ParameterType.QueryString);
            request.AddParameter("currentversion", currentversion, ParameterType.QueryString);
            return ExecuteAsync<AppVersion>(request);
        }

        public System.Threading.Tasks.Task<TimeCheck> GetUtcTime()
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "application/utctime";
            return ExecuteAsync<TimeCheck>(request);
        }

        /// <summary>
        /// A null or empty filter list sends no filter parameter, so the server receives an
        /// unfiltered request.
        /// </summary>
        public System.Threading.Tasks.Task<List<Asset>> GetStoreAssets(
            int storeId,
            IEnumerable<AssetType> typeFilterList = null)
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "stores/{storeid}/assets";
            request.AddParameter("storeid", storeId, ParameterType.UrlSegment);

            string filterOptions = null;
            if (typeFilterList != null && typeFilterList.Any())
            {
                // Joins the type ids with " or ", e.g. ids 3 and 5 give "assettype=3 or
                // assettype=5".
                filterOptions = string.Join(" or ", typeFilterList.Select(f => string.Format("assettype={0}", f.Id)));
                request.AddParameter("filter", filterOptions, ParameterType.QueryString);
            }

            return ExecuteAsync<List<Asset>>(request);
        }

        /// <summary>
        /// Builds the filter like GetStoreAssets, from the raw property type strings rather than
        /// ids.
        /// </summary>
        public System.Threading.Tasks.Task<List<AssetProperty>> GetAssetProperties(
            Guid assetId,
            IEnumerable<string> propertyTypeFilterList = null,
            DateTime? sinceDate = null)
        {
            var request = new RestRequest();
            request.RequestFormat = DataFormat.Json;
            request.Resource = "assets/{assetid}/properties";
            request.AddParameter("assetid", assetId, ParameterType.UrlSegment);

            string filterOptions = null;
            if (propertyTypeFilterList != null && propertyTypeFilterList.Any())
            {
                filterOptions = string.Join(" or ", propertyTypeFilterList.Select(f => string.Format("propertytype={0}", f)));
                request.AddParameter("filter", filterOptions, ParameterType.QueryString);
            }

            if (sinceDate != null)
            {
                // Added with RestSharp's default parameter type, which for this GET request goes
                // into the query string, in the "u" sortable UTC format.
                request.AddParameter("since", sinceDate.Value.ToString("u"));
            }

            return ExecuteAsync<List<AssetProperty>>(request);
        }

        public System.Threading.Tasks.Task<List<WebLink>> GetWebLinks()
        {
            var request = new RestRequest();
            request.Resource = "application/weblinks";
            return ExecuteAsync<List<WebLink>>(request);
        }

        public System.Threading.Tasks.Task<AppConfig> GetAppConfig()
        {
            var request = new RestRequest();
            request.Resource = "application/appconfig";
            return ExecuteAsync<AppConfig>(request);
        }

        /// <summary>
        /// Rebuilds the RestClient from _baseUrl, so any earlier timeout, authenticator or default
        /// header on the old client is lost and re-created here.
        /// </summary>
        private void CreateClient()
        {
            _client = null;

            _client = new RestClient(_baseUrl);
            // Timeout and ReadWriteTimeout are in milliseconds: 15 seconds to get a response, 30
            // seconds for stream reads and writes.
            _client.Timeout = 15000;
            _client.ReadWriteTimeout = 30000;

            // Re-applies the shared credentials, preferring basic over key, so a rebuilt client
            // stays authenticated.
            if (!string.IsNullOrEmpty(BasicAuthToken))
            {
                AddBasicAuthenticator();
            }
            else
            if (!string.IsNullOrEmpty(KeyAuthToken))
            {
                AddKeyAuthenticator();
            }

            // Turning off Expect: 100-continue makes POST bodies go out at once rather than after
            // the server first replies with 100 Continue.
            _client.ConfigureWebRequest(r =>
            {
                //https://stackoverflow.com/a/5167395
                r.ServicePoint.Expect100Continue = false;
            });

            var apiClientHelper = ServiceLocator.Current.GetInstance<IApiClientHelper>();
            _client.AddDefaultHeader("Accept-Language", apiClientHelper.UsersDeviceLanguageCode);

            // Taken from the helper; CreateHttpClient later copies this value onto its HttpClient.
            _client.UserAgent = apiClientHelper.UserAgent;
        }

        /// <summary>
        /// Throws if called before CreateClient, since the authenticator is attached to the
        /// existing client.
        /// </summary>
        private void AddBasicAuthenticator()
        {
            if (_client == null)
            {
                throw new ApplicationException("Cannot add authenticator because the rest client doesn't exist");
            }
            // Reverses the encoding done in SetAuth to get back the username and password.
            var authTokenBytes = Convert.FromBase64String(BasicAuthToken);
            var authToken = System.Text.Encoding.UTF8.GetString(authTokenBytes);

            // Splitting into at most two parts keeps any colon inside the password, e.g. "ann:a:b"
            // becomes "ann" and "a:b".
            var userPass = authToken.Split(new[] { ':' }, 2);
            _client.Authenticator = new RestSharp.Authenticators.HttpBasicAuthenticator(userPass[0], userPass[1]);
        }

        /// <summary>
        /// Attaches the key as a default header, so it is sent on every later request of this
        /// client.
        /// </summary>
        private void AddKeyAuthenticator()
        {
            if (_client == null)
            {
                throw new ApplicationException("Cannot add authenticator because the rest client doesn't exist");
            }

            // Override APIKey if already specified
            var existingApiKeyHeader = _client.DefaultParameters.SingleOrDefault(p => p.Name.Equals(s_ApiKeyHeaderName, StringComparison.OrdinalIgnoreCase));
            // Removing any existing header first, matched case-insensitively, keeps at most one
            // key header, which the SingleOrDefault lookup above relies on.
            if (existingApiKeyHeader != null)
            {
                _client.RemoveDefaultParameter(s_ApiKeyHeaderName);
            }

            _client.AddDefaultHeader(s_ApiKeyHeaderName, KeyAuthToken);
        }
    }
}
