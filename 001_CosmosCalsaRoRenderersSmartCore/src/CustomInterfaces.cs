/*
 * Declares the contracts that link the checklist renderer to workflow handling, the remote API, an
 * offline cache, compression, localisation, tracking and photo storage, plus two small data
 * carriers. A workflow handler owns one live checklist and reports how finishing or saving went
 * through three events, each carrying an ExitQuestionareEventArgs. A workflow manager receives
 * such handlers through PushNewWorkFlow and RetryWorkFlowFinishAsync. Only interface shapes and
 * data holders appear here, with no behaviour.
 */
using Cosmos.CalsaRo.Api.Models;
using Cosmos.Questionare;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class ExitQuestionareEventArgs : EventArgs
    {
        /// <summary>
        /// Both values are fixed at construction because the setters are private. unwind defaults
        /// to true, so passing only the id asks the listener to unwind to the parent.
        /// </summary>
        public ExitQuestionareEventArgs(Guid liveId, bool unwind = true)
        {
            UnwindToParent = unwind;
            LiveId = liveId;
        }

        public bool UnwindToParent { get; private set; }
        public Guid LiveId { get; private set; }
    }

    /// <summary>
    /// Callers fetch the checklist with GetLiveQuestionare and learn the outcome of finishing or
    /// saving through the three events as well as through return values.
    /// </summary>
    public interface IWorkFlowHandler
    {
        event System.EventHandler<ExitQuestionareEventArgs> FinishComplete;
        event System.EventHandler<ExitQuestionareEventArgs> SaveToServerComplete;
        event System.EventHandler<ExitQuestionareEventArgs> FinishOrSaveFailed;
        QuestionareWorkFlow GetLiveQuestionare();
        /// <summary>
        /// The callback receives progress text as strings; each implementation defines what the
        /// bool result and sendToServer mean.
        /// </summary>
        Task<bool> FinishLiveQuestionare(Action<string> setProgressDetail, bool sendToServer);
        void SaveLiveQuestionareToDatabase();
        Task SaveLiveQuestionareToServer(Action<string> setProgressDetail);
        Task SaveLiveQuestionareToServerNoResultCallback(Action<string> setProgressDetail);
        User User { get; }
        int StoreId { get; }
    }

    /// <summary>
    /// New workflows enter through the three Push methods. Navigation, sending and finishing are
    /// requested through the Trigger methods, and the two probe managers are exposed as properties.
    /// </summary>
    public interface IWorkFlowManager
    {
        void SaveWorkFlowToDatabase();
        QuestionareWorkFlow GetCurrentWorkflow();
        Task PushNewWorkFlow(IWorkFlowHandler workFlowHandler);
        Task PushNewStandardChecklist(Guid liveId, string checklistName, QuestionareWorkFlow questionare, User user, int storeId);
        /// <summary>
        /// Takes the standard checklist arguments plus the parent step, parent question and
        /// included item ids that place the child checklist within its parent.
        /// </summary>
        Task PushNewIncludedChecklist(Guid liveId, string checklistName, QuestionareWorkFlow questionare, Guid parentStepId, Guid parentQuestionId, Guid includedQuestionItemId, User user, int storeId);
        ITemperatureProbeManager TemperatureProbeManager { get; }
        IOilQualityProbeManager OilQualityProbeManager { get; }
        void TriggerWorkFlowNext();
        void TriggerWorkFlowBack();
        Task<bool> TriggerSendAsync(bool showHud, Action<string> currentProgressDetailMessage);
        Task<bool> TriggerFinishWithoutSendAsync();
        void SaveAndExit();
        Task RetryWorkFlowFinishAsync(IWorkFlowHandler workFlowHandler);
        /// <summary>
        /// The setter takes no argument, so this interface can raise the flag but has no call to
        /// clear it; GetNeedsExtraChecklistRefreshOnExitHack reads it back.
        /// </summary>
        void SetNeedsExtraChecklistRefreshOnExitHack();
        bool GetNeedsExtraChecklistRefreshOnExitHack();
    }

	/// <summary>
	/// Holds auth state, set through either SetAuth overload and cleared by ClearGlobalAuth, along
	/// with a request timeout and group code, and exposes remote calls grouped by area.
	/// </summary>
	public interface ICalsaRoApiClient
	{
		
		void SetAuth(string username, string password);
		void SetAuth(string key);
        void ClearGlobalAuth();
		bool HasAuth { get; }
		void SetRequestTimeout(int seconds);
		void SetGroupCode(string g);
		HttpClient CreateHttpClient();
		string GetBaseUrl();
		// ** AUTH ** 
		Task<AuthResponse> PostAuthRequest(AuthRequest authdetails);
		Task<AuthResponse> PostAuthRequestByHash(AuthRequestByHash authdetails);
		// ** USER ** 
		Task<User> GetUser(int id);
		Task<User> GetUser(Guid userGuid);
		Task<User> GetUser(string username);
		// ** STORES ** 
		Task<List<Store>> GetUserStores(int id);
		Task<List<Store>> GetStores();
		// ** LIVE ** 
		Task<LiveCandidatesResponse> GetLiveCandidatesAsync(int userId, int storeId, DateTime? searchTimeUtc, Guid? requestId, CancellationToken cancellationToken = default(CancellationToken));
		Task<LiveQuestionare> StartLive(Guid pubid, int userId, int storeId);
		Task<LiveQuestionare> GetLive(Guid liveid, bool getChecklistData = true);
		Task<StartIncludedChecklistResponse> StartIncluded(Guid parentLiveId, IncludedChecklistRequest startReq);
        /// <summary>
        /// Same request as StartIncluded, but wrapped in ResponseWithStatus so the caller gets the
        /// HTTP status together with the payload.
        /// </summary>
        Task<ResponseWithStatus<StartIncludedChecklistResponse>> StartIncluded2(Guid parentLiveId, IncludedChecklistRequest startReq);
        /// <summary>
        /// Save and finish send the whole checklist as an XML string and return only the HTTP
        /// status, leaving the success check to the caller.
        /// </summary>
        Task<HttpStatusCode> SaveLive(Guid liveId, string checklistXml, Guid userGuid);
		Task<HttpStatusCode> FinishLive(Guid liveId, string checklistXml, Guid userGuid);
		/// <summary>
		/// The offline variants take some ids and the UTC live date as strings rather than Guid and
		/// DateTime, so formatting them falls to the caller.
		/// </summary>
		Task<HttpStatusCode> StartOfflineLive(string publishedIdStr, string liveIdStr, string userGuidStr, int storeId, string liveDateUtcStr);
		Task<HttpStatusCode> FinishOfflineLive(Guid liveId, string checklistXml, Guid userGuid, int storeId, string publishedIdStr, string liveDateUtcStr);
		/// <summary>
		/// Returns void, so the caller gets no status and no task to await; RegisterDeviceAtStore
		/// and UnregisterDevice work the same way.
		/// </summary>
		void CancelLive(Guid liveId, Guid userGuid);
		Task<HttpStatusCode> FinishIncluded(Guid liveId, IncludedChecklistRequest finishReq);
		Task<HttpStatusCode> StartOfflineIncluded(Guid liveId, OfflineIncludedChecklistRequest startReq);
		Task<HttpStatusCode> FinishOfflineIncluded(Guid liveId, OfflineIncludedChecklistRequest finishReq);
		// ** PHOTOS ** 
		Task<List<Photo>> GetPhotos(Guid liveId);
		Task<byte[]> GetLivePhotoData(Guid liveId, Guid stepId, Guid questionId);
		Task<List<Photo>> PostLivePhotoData(Photo photo, byte[] photoData);
		// ** MISC ** 
		Task<PushDevice> RegisterDevice(PushDeviceRegisterRequest reg);
		void RegisterDeviceAtStore(PushDeviceRegisterRequest reg);
		Task<HttpStatusCode> RegisterDeviceAtStoreAsync(PushDeviceRegisterRequest reg);
		void UnregisterDevice(PushDeviceRegisterRequest reg);
		Task<AppVersion> GetVersion(string platform, string currentversion);
		Task<TimeCheck> GetUtcTime();
		Task<List<Asset>> GetStoreAssets(int storeId, IEnumerable<AssetType> typeFilterList);
		Task<List<AssetProperty>> GetAssetProperties(Guid assetId, IEnumerable<string> propertyTypeFilterList, DateTime? sinceDate);
        Task<List<WebLink>> GetWebLinks();
        Task<AppConfig> GetAppConfig();
        /// <summary>
        /// Three overloads: user and store only, the same plus a list of published ids the caller
        /// already holds, or a full CacheableCandidatesRequest.
        /// </summary>
        Task<CacheableCandidatesResponse> GetCacheableCandidatesAsync(int userId, int storeId);
        Task<CacheableCandidatesResponse> GetCacheableCandidatesAsync(int userId, int storeId, List<Guid> storedPublishedIds);
        Task<CacheableCandidatesResponse> GetCacheableCandidatesAsync(int userId, int storeId, CacheableCandidatesRequest cacheReq);
        Task<CacheableChecklist> GetCacheableChecklist(Guid pubId, int userId, int storeId);
	}

	public interface IOfflineCache
	{
        void SaveSuccessfulLogin(User userModel, AuthResponse authResponse, List<Store> stores, string password);
        /// <summary>
        /// The user's stores come back through the ref list in addition to the returned User.
        /// </summary>
        User TryLogin(string username, string password, string groupcode, ref List<Store> usersstores);
        void SaveLiveQuestionareFromServer(LiveQuestionare liveChecklist, CandidateCategory majorCategory, CandidateCategory category, Guid? moduleId, Guid? categoryId, string groupCode, bool canCancel);
        void SaveLiveQuestionareFromServer(CacheableChecklist cacheableChecklist, Guid? moduleId, Guid? categoryId, int candidateSequence, string groupCode);
        void SaveChildLiveQuestionareFromServer(LiveQuestionare childLiveHeader, Guid parentPublishedId, string groupCode, Guid stepId, Guid questionId, Guid includedChecklistItemId);
        void ApplyModuleIdsToOfflineCandidates(List<ChecklistCandidate> candidates, string groupCode);
        /// <summary>
        /// progressCallback takes two ints, and errorCallback takes an exception and returns a bool
        /// whose use the implementation decides; the token lets the caller stop the fill.
        /// </summary>
        Task FillOfflineCache(int userId, int storeId, string groupCode, ICalsaRoApiClient apiClient, CancellationToken cancelToken, Action<int, int> progressCallback, Func<Exception, bool> errorCallback);
    }

	public interface IZipHelper
	{
		string ZipString (string inStringToZip);
		string UnzipString (string inString);
		QuestionareWorkFlow WorkFlowFromString (string inString);
		string WorkFlowToString (QuestionareWorkFlow inWorkFlow);
	}

	public interface ILocalise
	{
		CultureInfo GetCurrentCultureInfo();
		void SetLocale(CultureInfo ci);
	}

	public interface IChecklistDb
	{
		void Delete (Guid liveHeaderId);
	}

	public interface ITracker
	{
		void IdentifyUser(string uid, string fullname, string description);
		void Track(string trackIdentifier, Dictionary<string, string> table = null);
		void HandledError(Exception ex, Dictionary<string, string> properties = null);
		Guid StartTiming(string trackIdentifier, Dictionary<string, string> table = null);
		void StopTiming(Guid timingHandle);
	}

    /// <summary>
    /// Photos are addressed by live header, step and question ids together; GetPhotosForChecklist
    /// returns such triples for one live header.
    /// </summary>
    public interface IPhotoManager
    {
        void SavePhoto(byte[] image, Guid liveHeaderId, Guid stepId, Guid questionId);
        void Delete(Guid liveHeaderId, Guid stepId, Guid questionId);
        byte[] GetImageData(Guid liveHeaderId, Guid stepId, Guid questionId);
        List<Tuple<Guid, Guid, Guid>> GetPhotosForChecklist(Guid liveHeaderId);
    }

    /// <summary>
    /// The parameterless constructor leaves Data as default(T) and StatusCode as 0, which is not a
    /// named HttpStatusCode value.
    /// </summary>
    public class ResponseWithStatus<T>
    {
        public ResponseWithStatus()
        {
        }

        public ResponseWithStatus(HttpStatusCode status, T data)
        {
            this.Data = data;
            this.StatusCode = status;
        }

        public T Data { get; private set; }
        public HttpStatusCode StatusCode { get; private set; }
	}
}
