/*
 * Serves as the base for workflow handlers. It holds the live questionnaire workflow, the user and
 * the store id given at construction. It also resolves the tracker, photo manager, translator,
 * store-variables source and logger from the service locator for subclasses to use. Its one shared
 * operation uploads a checklist's photos one at a time, reports progress through a callback, and
 * stops at the first rejected upload or error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Api.Models;
using User = Cosmos.CalsaRo.Api.Models.User;
using Photo = Cosmos.CalsaRo.Renderers.SmartCore.DB.Photo;
using Cosmos.CalsaRo.Renderers.SmartCore.DataSources;
using Cosmos.CalsaRo.Renderers.SmartCore.DB;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.Questionare;

namespace Cosmos.CalsaRo.Renderers.SmartCore
{
    public class BaseWorkFlowHandler
    {
        private QuestionareWorkFlow _workflow;

        private User _user;
        private int _storeId;

        protected ITracker AnalyticsTracker { get; private set; }

        protected IPhotoManager PhotoManager { get; private set; }

        protected ITranslator Translator { get; private set; }

        protected IStoreVariablesDataSource StoreVariablesDataSource { get; private set; }

        protected ILogger Log { get; }

        

        public BaseWorkFlowHandler( QuestionareWorkFlow workFlow, User user, int storeId)
        {
            this._workflow = workFlow;
            _user = user;
            _storeId = storeId;

            // Each service is resolved once here, so a subclass uses the same instances for the
            // whole life of the handler.
            this.AnalyticsTracker = ServiceLocator.Current.GetInstance<ITracker>();
            this.PhotoManager = ServiceLocator.Current.GetInstance<IPhotoManager>();
            this.Translator = ServiceLocator.Current.GetInstance<ITranslator>();
            this.StoreVariablesDataSource = ServiceLocator.Current.GetInstance<IStoreVariablesDataSource>();

            this.Log = ServiceLocator.Current.GetInstance<ILogger>();
        }

        /// <summary>
        /// Returns the stored workflow object itself, so changes made through it are seen by every
        /// holder of this handler.
        /// </summary>
        public QuestionareWorkFlow GetLiveQuestionare()
        {
            return this._workflow;
        }

        public User User
        {
            get{
                return _user;
            }
        }

        public int StoreId
        {
            get {
                return _storeId;
            }
        }

        /// <summary>
        /// Each tuple is (live id, step id, question id), matching how the items are mapped below.
        /// An empty list returns true without contacting the server. Otherwise photos go up in list
        /// order. The method returns false on the first rejected upload or any exception, and
        /// photos after that point are not sent.
        /// </summary>
        protected async Task<bool> SendPhotosToServer(List<Tuple<Guid, Guid, Guid>> photoRefs, Action<string> setProgressDetail)
        {
            if (photoRefs.Any())
            {
                try
                {
                    var client = ServiceLocator.Current.GetInstance<ICalsaRoApiClient>();
                    int photoCount = 0;
                    foreach (var photoRef in photoRefs)
                    {
                        // The local database record supplies only the content type; the image
                        // bytes come from the photo manager for the same three ids.
                        var dbPhoto = Photo.Get(photoRef.Item1, photoRef.Item2, photoRef.Item3);
                        var imageData = PhotoManager.GetImageData(photoRef.Item1, photoRef.Item2, photoRef.Item3);

                        var photo = new Cosmos.CalsaRo.Api.Models.Photo()
                        {
                            LiveId = photoRef.Item1,
                            StepId = photoRef.Item2,
                            QuestionId = photoRef.Item3,
                            ContentType = dbPhoto.ImageType
                        };

                        Log.Information($"Sending photo {photoCount + 1} of {photoRefs.Count()}");
                        // Progress numbers are one-based: with three photos, the second upload
                        // reports 2 and 3.
                        setProgressDetail(string.Format(Translator.Translate("Hud_PhotoProgress"), photoCount + 1,
                            photoRefs.Count()));
                        var photos = await client.PostLivePhotoData(photo, imageData);
                        // The reply counts as a failure when it is null, is empty, or has any
                        // entry whose LiveId is the empty Guid.
                        if (photos == null || photos.Count == 0 || photos.Find(r => r.LiveId == Guid.Empty) != null)
                        {
                            Log.Warning($"Failed sending photo {photoCount + 1} of {photoRefs.Count()}");
                            return false;
                        }

                        ++photoCount;
                    }
                }
                catch (Exception e)
                {
                    // Only the message is logged, and the exception turns into a false result
                    // instead of propagating to the caller.
                    Log.Error(e.Message);
                    return false;
                }
            }

            return true;
        }
    }
}
