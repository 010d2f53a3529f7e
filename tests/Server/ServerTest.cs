/*
 * Launches the checklist server as a separate dotnet process for each test, wires SmartCore's
 * services through ServiceLocator, and offers the sign-in, list and open helpers that the job
 * tests share. The constructor runs after SmartCoreDatabase's and replaces its resolver with one
 * backed by a dictionary. It then picks a free port, starts the server and polls it until it
 * answers, and only after that sets CALSARO_SERVER and creates the API client. Dispose reverses
 * this: it kills the process, clears the variable, then closes and deletes the database. Client is
 * one shared instance, so the group code and auth key set by SignIn carry over into later calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CalsaRo.Tests.SmartCore;
using Cosmos.CalsaRo.Api.Models;
using Cosmos.CalsaRo.Core.IoC;
using Cosmos.CalsaRo.Renderers.SmartCore;
using Cosmos.CalsaRo.Renderers.SmartCore.DataSources;
using Cosmos.CalsaRo.Renderers.SmartCore.Interfaces;
using Cosmos.CalsaRo.Renderers.XForms;
using Cosmos.Questionare;
using Cosmos.Questionare.Utility;

namespace CalsaRo.Tests.Server
{
    /// <summary>
    /// Starts the checklist server stand-in (stubs/CalsaRoServer) on a free loopback port for one
    /// test, points the app at it through CALSARO_SERVER and joins SmartCore's own services as the
    /// app does, with tiny fakes for the platform ones.
    /// </summary>
    public abstract class ServerTest : SmartCoreDatabase, IDisposable
    {
        /// <summary>
        /// These are the user and store ids the tests compare against and pass to the data sources.
        /// </summary>
        protected const int Alice = 42, Bob = 43, HighStreet = 1, HarbourRoad = 2;
        protected readonly Process Server;
        protected readonly ICalsaRoApiClient Client;

        protected ServerTest()
        {
            // Each interface maps to a single instance that is reused for every lookup. The three
            // platform interfaces each get their own Platform object.
            var services = new Dictionary<Type, object>
            {
                [typeof(ILogger)] = ServiceLocator.Current.GetInstance<ILogger>(),
                [typeof(ITimeZoneManager)] = new TimeZoneManager(),
                [typeof(IZipHelper)] = new ZipHelper(),
                [typeof(IApiClientHelper)] = new Platform(), [typeof(ITracker)] = new Platform(), [typeof(ITranslator)] = new Platform(),
                [typeof(IPhotoManager)] = new PhotoManager(),
                [typeof(IStoreVariablesDataSource)] = new StoreVariablesDataSource(),
            };
            // Types that are not registered resolve to null rather than throwing.
            ServiceLocator.SetResolver(t => services.TryGetValue(t, out var s) ? s : null);
            // The lambda reads this same dictionary, so entries added after SetResolver, such as
            // this one and the client, are still found.
            services[typeof(IOfflineCache)] = new OfflineCache();

            // Port 0 makes the OS pick a free port. The listener is stopped straight away so the
            // server can bind to that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            // The search walks up from the test output folder to the one holding CalsaRo.sln. The
            // server's dll path reuses the test's own configuration and framework folder names,
            // bin.Parent.Name and bin.Name.
            var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            var root = bin;
            while (!File.Exists(Path.Combine(root.FullName, "CalsaRo.sln")))
                root = root.Parent;
            var dll = Path.Combine(root.FullName, "stubs", "CalsaRoServer", "bin", bin.Parent.Name, bin.Name, "CalsaRoServer.dll");
            // --urls makes the server listen on the port chosen above.
            Server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {url}") { UseShellExecute = false });
            using (var http = new HttpClient())
                for (var tries = 0; ; tries++)
                {
                    try
                    {
                        // A refused connection surfaces from .Result as an AggregateException. It
                        // is swallowed only while fewer than 300 tries (about 30 seconds at 100 ms
                        // each) have passed and the process is still running; otherwise it escapes
                        // and the constructor fails.
                        if (http.GetAsync(url + "/v1/groups/demo/application/appconfig").Result.IsSuccessStatusCode) break;
                    }
                    catch (AggregateException) when (tries < 300 && !Server.HasExited) { }
                    Thread.Sleep(100);
                }

            // The variable is set only once the server answers, and before the client is created.
            Environment.SetEnvironmentVariable("CALSARO_SERVER", url);
            // Client is stored both in the field and in the service map, so SmartCore code that
            // resolves ICalsaRoApiClient uses the same instance the tests configure.
            services[typeof(ICalsaRoApiClient)] = Client = new CalsaRoApiClient();
        }

        /// <summary>
        /// ServerTest lists IDisposable again, so the interface maps to this method, and xUnit's
        /// disposal runs it even though it hides the base Dispose. The base Dispose is called last,
        /// after the server is gone.
        /// </summary>
        public new void Dispose()
        {
            Server.Kill(true);
            Server.WaitForExit();
            Environment.SetEnvironmentVariable("CALSARO_SERVER", null);
            base.Dispose();
        }

        /// <summary>The sign-in of LoginViewModel.DoLogin.</summary>
        protected async Task<User> SignIn(string username, string password)
        {
            // The group is set and any earlier key is cleared before the request, so a previous
            // sign-in's key is not sent with it. The new key is then set for all later calls.
            Client.SetGroupCode(Group);
            Client.ClearGlobalAuth();
            var auth = await Client.PostAuthRequest(new AuthRequest { Username = username, Password = password });
            Client.SetAuth(auth.Key);
            var user = await Client.GetUser(auth.UserId);
            // GroupCode is filled in locally from Group on the user returned by the server.
            user.GroupCode = Group;
            return user;
        }

        /// <summary>
        /// Each call builds a new ChecklistsDataSource in UTC, so every list comes fresh from the
        /// server.
        /// </summary>
        protected Task<ChecklistsRefreshResult> Candidates(User user, int storeId) =>
            new ChecklistsDataSource(storeId, user.Id, TimeZoneInfo.Utc, Group).RefreshDataAsync(true);

        /// <summary>Selects a checklist in the list and opens it, as ChecklistsViewModel does.</summary>
        protected async Task<Cosmos.CalsaRo.Renderers.SmartCore.DB.Checklist> Open(User user, int storeId, string name)
        {
            // Single throws if no candidate, or more than one, has the given name.
            var candidate = (await Candidates(user, storeId)).ChecklistModels.Single(c => c.Name == name);
            return await new LiveQuestionareDataSource(storeId, user).LoadLiveAsync(candidate.GetRawChecklist(), true, _ => { });
        }

        /// <summary>
        /// Searches the questions of every step. Single requires the name to be unique across the
        /// whole questionnaire, and the cast throws if the question has a different type.
        /// </summary>
        protected static T Question<T>(QuestionareWorkFlow workFlow, string name) where T : QuestionareQuestion =>
            (T)workFlow.Questionare.AllSteps().SelectMany(s => s.Questions.Values).Single(q => q.Name == name);

        /// <summary>
        /// Serves the three platform interfaces with fixed answers: English as the language, a
        /// fixed user agent, a plain HttpClientHandler, tracking calls that do nothing, and a
        /// Translate that returns its input.
        /// </summary>
        class Platform : IApiClientHelper, ITracker, ITranslator
        {
            public string UsersDeviceLanguageCode => "en";
            public string UserAgent => "CalsaRo.Tests";
            public HttpMessageHandler CreateHttpClientMessageHandler() => new HttpClientHandler();
            public void IdentifyUser(string uid, string fullname, string description) { }
            public void Track(string trackIdentifier, Dictionary<string, string> table = null) { }
            public void HandledError(Exception ex, Dictionary<string, string> properties = null) { }
            public Guid StartTiming(string trackIdentifier, Dictionary<string, string> table = null) => Guid.NewGuid();
            public void StopTiming(Guid timingHandle) { }
            public string Translate(string s) => s;
        }
    }
}
