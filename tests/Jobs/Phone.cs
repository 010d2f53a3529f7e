using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Cosmos.CalsaRo.Renderers.XForms;

namespace CalsaRo.Tests.Jobs
{
    /// <summary>
    /// A phone with the app installed, and the checklist server stand-in on a free loopback port,
    /// for one test: each Run starts the launcher (stubs/Launcher) in a process of its own, as the
    /// start command does, feeds it a script of launcher commands and returns what it printed. The
    /// app's data stays between runs, so a second Run is the next launch.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public const string SignIn = "type Group code demo\ntype User name alice\ntype Password alice123\ntap Sign in\ntap OK\n";

        readonly Process _server;
        readonly string _dataDir = Path.Combine(Path.GetTempPath(), "calsaro-phone-" + Guid.NewGuid().ToString("N"));
        public readonly string Server;
        readonly StringBuilder _serverLog = new StringBuilder();

        /// <summary>The requests the server has received so far, one "Request starting HTTP/1.1 POST URL ..." each.</summary>
        public string ServerLog { get { lock (_serverLog) return _serverLog.ToString(); } }

        public Phone()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Server = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
            listener.Stop();
            var server = new ProcessStartInfo("dotnet", $"\"{Dll("CalsaRoServer")}\" --urls {Server}") { UseShellExecute = false, RedirectStandardOutput = true };
            // The web server's own log of each request it receives, kept for ServerLog.
            server.Environment["Logging__LogLevel__Microsoft.AspNetCore.Hosting.Diagnostics"] = "Information";
            _server = Process.Start(server);
            _server.OutputDataReceived += (s, e) => { lock (_serverLog) _serverLog.AppendLine(e.Data); };
            _server.BeginOutputReadLine();
            using var http = new HttpClient();
            for (var tries = 0; ; tries++)
            {
                try
                {
                    if (http.GetAsync(Server + "/v1/groups/demo/application/appconfig").Result.IsSuccessStatusCode) break;
                }
                catch (AggregateException) when (tries < 300 && !_server.HasExited) { }
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// One launch of the app: the commands, one a line; returns all the launcher printed.
        /// Fresh: on a phone with no app data (as another phone would be).
        /// </summary>
        public string Run(string script, bool fresh = false)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Dll("Launcher")}\"" + (fresh ? " --fresh" : ""))
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            start.Environment["CALSARO_SERVER"] = Server;
            start.Environment["ANDROID_APP_DATA"] = _dataDir;
            using var launcher = Process.Start(start);
            var error = launcher.StandardError.ReadToEndAsync();
            launcher.StandardInput.Write(script.Replace("\r", "") + "\nquit\n");
            launcher.StandardInput.Close();
            var output = launcher.StandardOutput.ReadToEnd();
            launcher.WaitForExit();
            return output + error.Result;
        }

        /// <summary>What the server answers alice's GET of the path (JSON).</summary>
        public JsonElement Get(string path)
        {
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:alice123")));
            return JsonDocument.Parse(http.GetStringAsync(Server + path).Result).RootElement;
        }

        /// <summary>The server's candidate of that name for alice at High Street.</summary>
        public JsonElement Candidate(string name) =>
            Get("/v1/groups/demo/checklists/candidates?user=42&store=1").GetProperty("Candidates").EnumerateArray().First(c => c.GetProperty("Name").GetString() == name);

        /// <summary>The questionnaire XML the server keeps for the run with that live id.</summary>
        public string OnServer(string liveId) =>
            new ZipHelper().UnzipString(Get($"/v1/groups/demo/checklists/live/{liveId}").GetProperty("ChecklistData").GetString());

        /// <summary>The server's copy of each run the app has sent as finished, in the order they were first sent.</summary>
        public List<string> Finished() =>
            Regex.Matches(ServerLog, @"POST \S+/checklists/live/(?:included/)?([0-9a-f-]{36})/finish").Select(m => m.Groups[1].Value).Distinct().Select(OnServer).ToList();

        /// <summary>The server goes down (it stays down for the rest of the test).</summary>
        public void StopServer()
        {
            _server.Kill(true);
            _server.WaitForExit();
        }

        public void Dispose()
        {
            _server.Kill(true);
            _server.WaitForExit();
            if (Directory.Exists(_dataDir))
                Directory.Delete(_dataDir, true);
        }

        static string Dll(string project)
        {
            var here = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            // Built with --artifacts-path: <artifacts>/bin/<project>/<configuration>/.
            var artifacts = Path.Combine(here.Parent.Parent.FullName, project, here.Name, project + ".dll");
            if (File.Exists(artifacts))
                return artifacts;
            // The default layout: <project folder>/bin/<Configuration>/net10.0/.
            var root = here;
            while (!File.Exists(Path.Combine(root.FullName, "CalsaRo.sln")))
                root = root.Parent;
            return Path.Combine(root.FullName, "stubs", project, "bin", here.Parent.Name, here.Name, project + ".dll");
        }
    }
}
