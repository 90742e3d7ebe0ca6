using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SeeTec.VcaApi;
using Xunit;
using Plugin = Lanratra.Cayuga.BriefCamPlugin.Plugin;

namespace BriefCamPlugin.Tests
{
    /// <summary>One run of the BriefCam stand-in, with what it printed.</summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Kept so a test can start a replacement server on the same port, as the keep-alive test
        /// does.
        /// </summary>
        public readonly int Port;
        private readonly Process _process;
        /// <summary>
        /// Filled from the output-reading thread while Count reads it on the test thread, so both
        /// sides lock it.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        /// <summary>
        /// Starts the server with the admin/secret credentials that Start gives the plug-in. With
        /// maxSessions 0, every login gets 412, because the server refuses once Sessions.Count
        /// &gt;= maxSessions and 0 &gt;= 0.
        /// </summary>
        public Server(int port, string camerasFile, int maxSessions = 10)
        {
            Port = port;
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            _process = Process.Start(new ProcessStartInfo("mono", $"BriefCamServer.exe http://127.0.0.1:{port}/ admin secret \"{camerasFile}\" {maxSessions}")
            { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true });
            // OutputDataReceived delivers null Data when the stream closes, so that call adds no
            // line.
            _process.OutputDataReceived += (s, e) => { lock (_lines) if (e.Data != null) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            // Blocks until the server has printed its listening line, so no request is sent before
            // HttpListener has started.
            PluginTests.WaitUntil(() => Count("listening") == 1, "the stand-in listens");
        }

        /// <summary>
        /// The server prints "METHOD path status" for each request, so a short text such as "Login
        /// 200" counts every line ending in "POST /BOA/v1.0/Authentication/Login 200".
        /// </summary>
        public int Count(string text)
        {
            lock (_lines) return _lines.Count(l => l.Contains(text));
        }

        /// <summary>
        /// Killing the process loses its in-memory sessions; waiting for exit lets a new Server on
        /// the same port start only after this one has gone.
        /// </summary>
        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
        }
    }

    /// <summary>Drives the plug-in as the host does, against the BriefCam stand-in.</summary>
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// The tests keep the plug-in's rules, cameras, configuration and sample alert files beside
        /// its assembly.
        /// </summary>
        private static readonly string Dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
        private static readonly string RulesFile = Path.Combine(Dir, "BriefCamPluginRules.txt");
        private static readonly string CamerasFile = Path.Combine(Dir, "cameras.json");
        private static readonly string ConfigFile = Path.Combine(Dir, "BriefCamPluginConfiguration.txt");
        private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BriefCamPlugin.log");
        private static readonly string AlertJson = File.ReadAllText(Path.Combine(Dir, "alert.json"));
        /// <summary>
        /// Chosen once per class load, because the static constructor writes it into the shared
        /// configuration file.
        /// </summary>
        private static readonly int EventsPort = FreePort();
        /// <summary>
        /// Camera IDs become channel ThirdpartyIDs "1", "2" and "3", and names become "BriefCam_"
        /// plus the name, as the discovery test asserts.
        /// </summary>
        private const string Entrance = "{\"ID\":1,\"Name\":\"Entrance\"}", Parking = "{\"ID\":2,\"Name\":\"Parking\"}", Lobby = "{\"ID\":3,\"Name\":\"Lobby\"}";

        private Server _server;
        private Plugin _plugin;
        /// <summary>
        /// Raised from the plug-in's own threads, so it is incremented with Interlocked.
        /// </summary>
        private int _deviceChanged;
        /// <summary>
        /// The log length before this test, so Log() returns only lines this test caused.
        /// </summary>
        private readonly long _logStart;

        /// <summary>
        /// Writes the configuration once; EditedConfigurationIsReloaded changes it and restores
        /// interval 300 afterwards.
        /// </summary>
        static PluginTests()
        {
            File.WriteAllText(ConfigFile, Config(300));
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test: no saved
        /// rules, cameras Entrance and Parking, and a new server on a fresh port.
        /// </summary>
        public PluginTests()
        {
            File.Delete(RulesFile);
            WriteCameras(Entrance, Parking);
            _server = new Server(FreePort(), CamerasFile);
            _logStart = File.Exists(LogFile) ? new FileInfo(LogFile).Length : 0;
        }

        /// <summary>
        /// Waiting until logins equal logouts and the events port has closed leaves no session
        /// behind and frees EventsPort for the next test's plug-in. For example, in the dispose
        /// test two logins must be matched by two logouts. The finally block kills the server even
        /// if that wait times out.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _plugin?.Dispose();
                WaitUntil(() => _server.Count("Login 200") == _server.Count("Logout 204") && !IsListening(EventsPort), "the plug-in stops and logs out");
            }
            finally
            {
                _server.Dispose();
            }
        }

        /// <summary>
        /// Exactly one successful login, the configured events URL, and a log line that shows the
        /// user name but hides the password.
        /// </summary>
        [Fact]
        public void StartLoadsConfigurationAndLogsIn()
        {
            Start();
            WaitUntil(() => _server.Count("POST /BOA/v1.0/Authentication/Login 200") == 1, "login");
            Assert.Equal($"http://127.0.0.1:{EventsPort}/Events/", Plugin.Configuration.EventsListeningUrl);
            WaitUntil(() => Log().Contains("Init(username = 'admin'; password = '<hidden>')") && Log().Contains("BriefCam connected."), "logged");
        }

        [Fact]
        public void DiscoveryGivesAChannelPerCameraWithItsSavedRules()
        {
            // Rules file lines are "cameraID,ruleName", so this saves one rule for camera 1 before
            // discovery.
            File.WriteAllText(RulesFile, "1,Intrusion\n");
            Start();
            WaitUntil(() => _plugin.Channels.Count == 2 && _deviceChanged > 0, "two channels");
            // Channels follow the order of the cameras file.
            Assert.Equal(new[] { "BriefCam_Entrance/1", "BriefCam_Parking/2" }, _plugin.Channels.Select(c => c.Name + "/" + c.ThirdpartyID));
            Assert.Equal(new[] { "Intrusion" }, Channel("1").Rules.Select(r => r.Name));
            Assert.Empty(Channel("2").Rules);
        }

        [Fact]
        public void CameraMonitoringAddsDisablesAndReenablesChannels()
        {
            // The server rereads the cameras file on each request, so rewriting it changes what
            // the plug-in's next camera poll sees.
            StartAndDiscover();
            var parking = Channel("2");
            WriteCameras(Entrance, Lobby);
            // A camera that has gone keeps its channel object but disables it.
            WaitUntil(() => Channel("3") != null && !parking.Enabled, "Lobby added, Parking disabled");
            WriteCameras(Entrance, Parking, Lobby);
            // Channel("2") == parking checks that the same object is re-enabled rather than
            // replaced.
            WaitUntil(() => parking.Enabled && Channel("2") == parking, "Parking enabled again");
        }

        [Fact]
        public void AlertSavesItsRulesAndQueuesOneAlertPerRule()
        {
            StartAndDiscover();
            // Subscribe before posting, so no AlertOccurred is missed.
            var alerts = CollectAlerts(Channel("1"));
            Assert.Equal(200, PostAlert(AlertJson).Item1);
            WaitUntil(() => alerts.Count == 2, "two alerts");
            // The sample alert carries two rules, so one posted event becomes two alerts with
            // AlertingRuleIndex 0 and 1.
            Assert.Equal(new[] { "1001/0", "1001/1" }, alerts.Select(a => a.ThirdpartyEventId + "/" + a.AlertingRuleIndex));
            Assert.Equal(new DateTimeOffset(2026, 12, 10, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds(), alerts[0].TimeOfEvent);
            Assert.Equal(new[] { "Intrusion", "Loitering" }, Channel("1").Rules.Select(r => r.Name));
            // Rule names learned from the alert are added to the channel and written to the rules
            // file.
            Assert.Equal(new[] { "1,Intrusion", "1,Loitering" }, File.ReadAllLines(RulesFile));
        }

        /// <summary>
        /// Each row rewrites the sample's classification and its "Key": 1 entry. For example,
        /// ("Person", 2) turns "Key": 1 into "Key": 2 and expects Human, Male, and an Undefined
        /// vehicle subtype.
        /// </summary>
        [Theory]
        [InlineData("Person", 2, "Human/Male/Undefined")]
        [InlineData("Person", 3, "Human/Female/Undefined")]
        [InlineData("TwoWheels", 6, "Vehicle/Undefined/Bicycle")]
        [InlineData("FourWheels", 11, "Vehicle/Undefined/Bus")]
        [InlineData("Animal", 1, "Animal/Undefined/Undefined")]
        [InlineData("Tree", 1, "Object/Undefined/Undefined")]
        public void AlertClassificationAndSubtype(string classification, int detailedClass, string expected)
        {
            StartAndDiscover();
            var alerts = CollectAlerts(Channel("1"));
            PostAlert(AlertJson.Replace("\"Person\"", $"\"{classification}\"").Replace("\"Key\": 1,", $"\"Key\": {detailedClass},"));
            WaitUntil(() => alerts.Count == 2, "two alerts");
            var o = alerts[0].TObject;
            Assert.Equal(expected, $"{o.Classification}/{o.SubtypeHuman}/{o.SubtypeVehicle}");
        }

        [Fact]
        public void AlertErrorPaths_UnreadableBodyAnswers500_UnknownCameraIsDropped_NoDetailedClassesIsNoSubtype()
        {
            StartAndDiscover();
            // A body that cannot be parsed gets 500 with the body "Internal Server Error".
            Assert.Equal(Tuple.Create(500, "Internal Server Error"), PostAlert("{ not json"));
            var alerts = CollectAlerts(Channel("1"));
            // Camera 9 has no channel, so the post still answers 200 but raises no alert on
            // channel 1.
            Assert.Equal(200, PostAlert(AlertJson.Replace("\"CameraID\": 1,", "\"CameraID\": 9,")).Item1);
            // Removing both detailed-class entries leaves the classification without a key, and
            // the resulting two alerts are the only ones collected.
            PostAlert(AlertJson.Replace("{ \"Key\": 0, \"Value\": 0.2 }, { \"Key\": 1, \"Value\": 0.7 }", ""));
            WaitUntil(() => alerts.Count == 2, "the known camera's alerts");
            Assert.Equal(TrackingObjectClassificationSubtypeHuman.Undefined, alerts[0].TObject.SubtypeHuman);
            // The dropped alert added no rules for camera 9.
            Assert.Equal(new[] { "1,Intrusion", "1,Loitering" }, File.ReadAllLines(RulesFile));
        }

        [Fact]
        public void KeepAliveThenNewLoginAfterTheServerLostItsSessions()
        {
            StartAndDiscover();
            // After a keep-alive, the replacement server on the same port has no sessions. The
            // plug-in's next keep-alive gets 401, and the plug-in logs the disconnection and logs
            // in again. The new server's counts start at zero, hence Login 200 == 1.
            WaitUntil(() => _server.Count("KeepAlive 204") > 0, "keep-alive");
            _server.Dispose();
            _server = new Server(_server.Port, CamerasFile);
            WaitUntil(() => _server.Count("KeepAlive 401") > 0 && _server.Count("Login 200") == 1, "new login");
            Assert.Contains("BriefCam disconnected.", Log());
        }

        [Fact]
        public void LoginRefusedWith412IsTheSessionsLimit()
        {
            _server.Dispose();
            // maxSessions 0 makes the server answer every login with 412.
            _server = new Server(FreePort(), CamerasFile, 0);
            Start();
            WaitUntil(() => Log().Contains("Connect failed. BriefCam active sessions limit exceeded."), "412 described");
        }

        [Fact]
        public void CreateNewChannelAndDeleteChannel()
        {
            StartAndDiscover();
            // A name that matches a discovered channel returns that channel, with the host's ID
            // and endpoint applied; an unknown name gives null.
            var channel = _plugin.CreateNewChannel("BriefCam_Entrance", 77, "127.0.0.1", 554);
            Assert.Same(Channel("1"), channel);
            Assert.Equal(77, channel.ID);
            Assert.Equal(new IPEndPoint(IPAddress.Loopback, 554), channel.CameraEndpoint);
            Assert.Null(_plugin.CreateNewChannel("BriefCam_Unknown", 78, "127.0.0.1", 554));
            _plugin.DeleteChannel("2");
            Assert.Null(Channel("2"));
        }

        [Fact]
        public void DisposeStopsAndLogsOut_InitStartsAfresh()
        {
            StartAndDiscover();
            // After Dispose, Init on the same plug-in object logs in again (the second login on
            // this server), rediscovers both cameras and reopens the events listener.
            _plugin.Dispose();
            Assert.Empty(_plugin.Channels);
            WaitUntil(() => _server.Count("DELETE /BOA/v1.0/Authentication/Logout 204") == 1 && !IsListening(EventsPort), "logged out, listener closed");
            _plugin.Init();
            WaitUntil(() => _server.Count("Login 200") == 2 && _plugin.Channels.Count == 2, "started afresh");
            Assert.Equal(200, PostAlert(AlertJson).Item1);
        }

        [Fact]
        public void AListenerThatCannotStartIsLogged_DisposeStillLogsOut()
        {
            // Holding EventsPort with a TcpListener is meant to make the plug-in's events listener
            // fail, while login still succeeds and must be undone by Dispose.
            var taken = new TcpListener(IPAddress.Loopback, EventsPort);
            taken.Start();
            try
            {
                Start();
                WaitUntil(() => Log().Contains("BriefCam Start failed."), "the failure logged");
                _plugin.Dispose();
                WaitUntil(() => _server.Count("DELETE /BOA/v1.0/Authentication/Logout 204") == 1, "logged out");
            }
            finally
            {
                taken.Stop();
            }
        }

        [Fact]
        public void EditedConfigurationIsReloaded()
        {
            Start();
            try
            {
                // The plug-in is expected to apply the valid lines and log the invalid one. The
                // finally block restores interval 300 because the file is shared by every test.
                File.WriteAllText(ConfigFile, Config(400) + "bad line\n");
                WaitUntil(() => Plugin.Configuration.CamerasMonitoringInterval == 400, "reloaded");
                WaitUntil(() => Log().Contains("Failed to load configuration file, line 'bad line'"), "bad line logged");
            }
            finally
            {
                File.WriteAllText(ConfigFile, Config(300));
                WaitUntil(() => Plugin.Configuration.CamerasMonitoringInterval == 300, "restored");
            }
        }

        [Fact]
        public void IdentityComesFromTheAssemblyFileVersion()
        {
            // Needs no Init or server; the identity members are read straight from a new plug-in.
            IApiDevice2 plugin = new Plugin();
            Assert.Equal("Lanratra/BriefCam Plugin/1.0.0", $"{plugin.PluginManufacture}/{plugin.PluginName}/{plugin.PluginVersion}");
        }

        /// <summary>
        /// Four "key = value" lines; only the camera polling interval varies between tests.
        /// </summary>
        private static string Config(int camerasMonitoringInterval)
        {
            return $"EventsListeningUrl = http://127.0.0.1:{EventsPort}/Events/\nConnectionMonitoringInterval = 300\nCamerasMonitoringInterval = {camerasMonitoringInterval}\nHttpRequestTimeout = 5000\n";
        }

        /// <summary>
        /// DeviceChanged is subscribed before Init so the first discovery's event is counted. The
        /// host string carries the port as well as the separate port argument.
        /// </summary>
        private void Start()
        {
            _plugin = new Plugin();
            _plugin.DeviceChanged += (s, e) => Interlocked.Increment(ref _deviceChanged);
            _plugin.SetExternalServiceParameters($"127.0.0.1:{_server.Port}", _server.Port);
            _plugin.SetCredentials("admin", "secret");
            _plugin.Init();
        }

        private void StartAndDiscover()
        {
            Start();
            // Waiting for the events port as well keeps alert posts from reaching a closed port.
            WaitUntil(() => _plugin.Channels.Count == 2 && IsListening(EventsPort), "discovery");
        }

        private ApiChannel Channel(string thirdpartyID)
        {
            // Copies the list before searching; the copy can still throw InvalidOperationException
            // if the plug-in changes the list meanwhile, which WaitUntil retries. Gives null when
            // no channel matches.
            return _plugin.Channels.ToList().FirstOrDefault(c => c.ThirdpartyID == thirdpartyID);
        }

        private static List<Alert> CollectAlerts(ApiChannel channel)
        {
            var alerts = new List<Alert>();
            // Each AlertOccurred drains GetAlerts into the list; the lock guards against the event
            // arriving on another thread.
            channel.AlertOccurred += (s, e) => { lock (alerts) alerts.AddRange(channel.GetAlerts()); };
            return alerts;
        }

        private static void WriteCameras(params string[] cameras)
        {
            File.WriteAllText(CamerasFile, "[" + string.Join(",", cameras) + "]");
        }

        private string Log()
        {
            using (var stream = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                stream.Seek(_logStart, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        private static Tuple<int, string> PostAlert(string json)
        {
            // Posts to the events URL written into the configuration.
            var request = WebRequest.CreateHttp($"http://127.0.0.1:{EventsPort}/Events/");
            request.Method = "POST";
            var body = Encoding.UTF8.GetBytes(json);
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
                return Tuple.Create((int)response.StatusCode, reader.ReadToEnd());
        }

        private static bool IsListening(int port)
        {
            try
            {
                // A TCP connect succeeds only while something accepts on the port.
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose; stopping releases the port for the caller
            // to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal static void WaitUntil(Func<bool> condition, string what)
        {
            // Polls every 50 ms for up to 15 seconds.
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    if (condition()) return;
                }
                catch (InvalidOperationException)
                {
                    // a list changed while it was read: look again
                }
                Thread.Sleep(50);
            }
            // Checks once more after the deadline, so a failure reports what was being waited for.
            Assert.True(condition(), "timed out waiting: " + what);
        }
    }
}
