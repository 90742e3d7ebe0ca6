/*
 * Client for a BriefCam server that logs in over its HTTP API, tracks connection state and the
 * camera list, and receives alerts pushed to a local HttpListener. Start runs on a background
 * task: it logs in, then starts three background threads. One thread pings or logs in again, one
 * compares the server's camera list with a cached copy, and one accepts alert posts and hands each
 * to its own task. Connection changes, camera changes and alerts reach callers through events
 * raised on those threads. Stop aborts the threads, stops the listener and logs out, under the
 * same lock as Start.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Lanratra.Cayuga.BriefCamPlugin
{
    public class BriefCam
    {
        /// <summary>
        /// Each event starts with an empty handler, so raising it never needs a null check.
        /// Handlers run on whichever background thread or task raises them.
        /// </summary>
        public event Action<object, string> Connected = delegate { };
        public event Action<object, string> Disconnected = delegate { };
        public event Action<object, Alert> Alert = delegate { };
        public event Action<object, Camera> CameraAdded = delegate { };
        public event Action<object, Camera> CameraRemoved = delegate { };

        private string _hostAddress;
        private string _username;
        private string _password;
        private string _eventsListeningUrl;
        private string _sessionId;
        private JavaScriptSerializer _jsonSerializer;
        private JavaScriptSerializer _eventsJsonSerializer = new JavaScriptSerializer(); // default limits: anyone may post events

        private bool _isRunning;
        private Thread _connectionMonitoringThread;
        private Thread _camerasMonitoringThread;
        private HttpListener _listener;
        private Thread _eventsListenningThread;
        /// <summary>
        /// Null until the first state change, so the first SetConnectionState call always raises an
        /// event, even SetConnectionState(false). IsConnected reads null as false.
        /// </summary>
        private bool? _isConnected;
        /// <summary>
        /// Set only after a successful keep-alive in Ping. It starts at DateTime.MinValue, so the
        /// first Ping always gets past its shortcut.
        /// </summary>
        private DateTime _lastSuccessfulApiRequestTime;
        private string _connectionStateDescription = string.Empty;

        private List<Camera> _cameras = new List<Camera>();

        /// <summary>
        /// _startStopLock serializes the Start and Stop tasks. _getCamerasLock stops GetCameras
        /// from replacing _cameras while the monitor is comparing against it.
        /// </summary>
        private object _startStopLock = new object();
        private object _getCamerasLock = new object();

        public BriefCam(string hostAddress, string username, string password, string eventsListeningUrl)
        {
            _hostAddress = hostAddress ?? throw new ArgumentNullException(nameof(hostAddress));
            _username = username ?? throw new ArgumentNullException(nameof(username));
            _password = password ?? throw new ArgumentNullException(nameof(password));
            _eventsListeningUrl = eventsListeningUrl ?? throw new ArgumentNullException(nameof(eventsListeningUrl));

            // Limits are raised to the maximum so long API responses aren't rejected by the
            // serializer's default length and depth limits. The registered converter only affects
            // SourceCollection.
            _jsonSerializer = new JavaScriptSerializer { RecursionLimit = Int32.MaxValue, MaxJsonLength = Int32.MaxValue };
            _jsonSerializer.RegisterConverters(new[] { new CustomJsonConverter() });

            Plugin.Logger.Debug($"BriefCam(hostAddress = {_hostAddress}; username = {_username}; password = <hidden>; eventsListeningUrl = {_eventsListeningUrl}).");
        }

        /// <summary>
        /// Stop only queues its work on a task, so Dispose returns before the threads are aborted
        /// and the logout is sent.
        /// </summary>
        public void Dispose()
        {
            if (_isRunning)
                Stop();
        }

        public bool IsConnected
        {
            get { return _isConnected.HasValue && _isConnected.Value; }
        }
        public string ConnectionStateDescription
        {
            get { return _connectionStateDescription; }
        }

        /// <summary>
        /// Sleeps before each check because Start has just called Connect. After that, a successful
        /// ping marks the client connected, and a failed ping marks it disconnected and tries to
        /// log in again at once.
        /// </summary>
        private void ConnectionMonitoringOnElapsed()
        {
            while (true)
            {
                Thread.Sleep(Plugin.Configuration.ConnectionMonitoringInterval);

                try
                {
                    if (Ping())
                    {
                        if (!IsConnected)
                        {
                            SetConnectionState(true);
                        }
                    }
                    else
                    {
                        if (IsConnected)
                        {
                            SetConnectionState(false, "Ping failed.");
                        }
                        // Runs on every failed ping, including when no session exists yet, so a
                        // login that failed in Start is retried each interval.
                        Connect();
                    }
                }
                catch (ThreadAbortException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    // Timeouts and other errors that Ping rethrows land here. The state goes to
                    // disconnected, but no login is attempted until a later ping returns false.
                    Plugin.Logger.Error($"BriefCam ping failed. Details: {ex.Message}");
                    if (IsConnected)
                    {
                        SetConnectionState(false, "Ping failed.");
                    }
                }
            }
        }
        private void CamerasMonitoringOnElapsed()
        {
            while (true)
            {
                Thread.Sleep(Plugin.Configuration.CamerasMonitoringInterval);

                // Skips the comparison while disconnected, so the cached list survives outages
                // without raising CameraRemoved.
                if (!IsConnected)
                    continue;

                // Holding the lock across the request keeps GetCameras from swapping _cameras
                // mid-comparison. The events below are raised while the lock is held.
                lock (_getCamerasLock)
                {
                    try
                    {
                        var response = SendHttpRequest($"http://{_hostAddress}/BOA/v1.0/Cameras", "GET");
                        var camerasFromBriefCam = _jsonSerializer.Deserialize<CameraCollection>(response).Cameras;

                        // Cameras are compared by ID. With cached {1,2} and server {2,3}, camera 3
                        // is added and raises CameraAdded, then camera 1 is removed and raises
                        // CameraRemoved. Camera 2 stays as the cached object even if its name
                        // changed.
                        foreach (var newCamera in camerasFromBriefCam)
                        {
                            if (!_cameras.Any(cam => cam.ID == newCamera.ID))
                            {
                                _cameras.Add(newCamera);
                                CameraAdded(this, newCamera);
                            }
                        }

                        // Iterates over a copy, because removing from _cameras while enumerating
                        // it would throw.
                        foreach (var oldCamera in _cameras.ToList())
                        {
                            if (!camerasFromBriefCam.Any(cam => cam.ID == oldCamera.ID))
                            {
                                _cameras.Remove(oldCamera);
                                CameraRemoved(this, oldCamera);
                            }
                        }
                    }
                    catch (ThreadAbortException)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        Plugin.Logger.Error($"BriefCam CamerasMonitoring failed. Details: {ex.Message}");
                    }
                }
            }
        }

        private void EventsListenningOnElapsed()
        {
            while (true)
            {
                // GetContext blocks until a request arrives. Each request goes to its own task, so
                // a slow handler or subscriber doesn't hold up the next accept.
                var ctx = _listener.GetContext();
                Task.Factory.StartNew(delegate { ProcessEvent(ctx); });
            }
        }

        /// <summary>
        /// Returns at once and does the work on a task. A second Start while running does nothing,
        /// because _isRunning is checked under the lock.
        /// </summary>
        public virtual void Start()
        {
            Plugin.Logger.Debug("BriefCam Start.");

            Task.Factory.StartNew(delegate
            {
                lock (_startStopLock)
                {
                    if (!_isRunning)
                    {
                        // Connect handles its own failures, so the threads start even when the
                        // first login fails, and the connection monitor retries it.
                        Connect();

                        _connectionMonitoringThread = new Thread(ConnectionMonitoringOnElapsed) { IsBackground = true, Name = $"BriefCamConnectionMonitoringThread" };
                        _connectionMonitoringThread.Start();

                        _camerasMonitoringThread = new Thread(CamerasMonitoringOnElapsed) { IsBackground = true, Name = $"BriefCamCamerasMonitoringThread" };
                        _camerasMonitoringThread.Start();

                        _isRunning = true;

                        // HttpListener requires the prefix to end with '/', and Start can throw if
                        // the prefix is unusable. Such an exception only shows up in the log entry
                        // written by the continuation on this task.
                        _listener = new HttpListener();
                        _listener.Prefixes.Add(_eventsListeningUrl);
                        _listener.Start();
                        _eventsListenningThread = new Thread(EventsListenningOnElapsed) { IsBackground = true, Name = $"BriefCamEventsListenningThread" };
                        _eventsListenningThread.Start();
                    }
                }
            }).ContinueWith(t => Plugin.Logger.Error($"BriefCam Start failed. Details: {t.Exception.InnerException.Message}"), TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Also runs on a task under _startStopLock, and does nothing unless the client is running.
        /// </summary>
        public virtual void Stop()
        {
            Plugin.Logger.Debug("BriefCam Stop.");

            Task.Factory.StartNew(delegate
            {
                lock (_startStopLock)
                {
                    if (_isRunning)
                    {
                        // The accept thread and the listener go first, so no new alerts arrive
                        // during shutdown.
                        if (_eventsListenningThread != null)
                        {
                            _eventsListenningThread.Abort();
                            _eventsListenningThread = null;
                        }

                        if (_listener != null)
                        {
                            _listener.Abort();
                            _listener = null;
                        }

                        if (_camerasMonitoringThread != null)
                        {
                            _camerasMonitoringThread.Abort();
                            _camerasMonitoringThread = null;
                        }

                        if (_connectionMonitoringThread != null)
                        {
                            _connectionMonitoringThread.Abort();
                            _connectionMonitoringThread = null;
                        }

                        _isRunning = false;

                        // Logout comes after the connection monitor is aborted, so that thread
                        // can't log in again afterwards.
                        Disconnect();
                    }
                }
            });
        }

        /// <summary>
        /// Replaces the cache wholesale without raising CameraAdded or CameraRemoved, so the
        /// monitor's next comparison treats these cameras as already known. On failure it logs the
        /// error and returns the previous cache. It returns a copy, so callers can't change the
        /// cache.
        /// </summary>
        public List<Camera> GetCameras()
        {
            lock (_getCamerasLock)
            {
                try
                {
                    Plugin.Logger.Debug($"BriefCam GetCameras().");

                    var response = SendHttpRequest($"http://{_hostAddress}/BOA/v1.0/Cameras", "GET");
                    _cameras = _jsonSerializer.Deserialize<CameraCollection>(response).Cameras;
                }
                catch (Exception ex)
                {
                    Plugin.Logger.Error($"BriefCam GetCameras failed. Details: {ex.Message}");
                }

                return _cameras.ToList();
            }
        }

        private bool Ping()
        {
            // A keep-alive that succeeded within the last monitoring interval counts as proof of
            // connection, so no request is sent.
            if (DateTime.UtcNow - _lastSuccessfulApiRequestTime <= TimeSpan.FromMilliseconds(Plugin.Configuration.ConnectionMonitoringInterval))
            {
                Plugin.Logger.Trace($"BriefCam Ping: some API requests were made recently, so no need to ping.");
                return true;
            }

            // No session id means no login has succeeded. Returning false makes the monitor call
            // Connect.
            if (string.IsNullOrEmpty(_sessionId))
            {
                return false;
            }

            Plugin.Logger.Trace($"BriefCam Ping: start.");

            try
            {
                SendHttpRequest($"http://{_hostAddress}/BOA/v1.0/Authentication/KeepAlive", "POST", string.Empty);

                _lastSuccessfulApiRequestTime = DateTime.UtcNow;

                Plugin.Logger.Trace($"BriefCam Ping: end.");

                return true;
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // HTTP error statuses count as a failed ping. For these, GetResponse throws a
                // WebException whose message starts with this text. SendHttpRequest throws the
                // second text for non-200 success codes. Timeouts and other network errors are
                // rethrown.
                if (ex.Message.Contains("The remote server returned an error:"))
                {
                    Plugin.Logger.Error($"BriefCam Ping: failed. Details: {ex.Message}");
                    return false;
                }
                if (ex.Message.Contains("HttpRequest returned status code:"))
                {
                    Plugin.Logger.Error($"BriefCam Ping: failed. Details: {ex.Message}");
                    return false;
                }

                throw;
            }
        }

        private void Connect()
        {
            try
            {
                Plugin.Logger.Debug($"BriefCam Connect(hostAddress = {_hostAddress}; username = {_username}; password = <hidden>) started.");

                // The credentials go in the JSON body, and SendHttpRequest masks the password in
                // its trace log.
                var request = new Dictionary<string, string> { { "UserName", _username }, { "Password", _password }, { "AuthenticationMethod", "Basic" } };
                var requestJson = _jsonSerializer.Serialize(request);

                var response = SendHttpRequest($"http://{_hostAddress}/BOA/v1.0/Authentication/Login", "POST", requestJson);

                var responseDeserialized = _jsonSerializer.Deserialize<Dictionary<string, string>>(response);
                // A response without a SessionId key throws KeyNotFoundException, which the catch
                // below handles as a failed login.
                _sessionId = responseDeserialized["SessionId"];

                SetConnectionState(true);
            }
            catch (Exception ex)
            {
                var connectionStateDescription = $"Connect failed. Details: {ex.Message}";
                // An HTTP 412 from the login call shows up in the WebException message and is
                // reported as the server's limit on active sessions.
                if (connectionStateDescription.Contains("(412) Precondition Failed"))
                {
                    connectionStateDescription = $"Connect failed. BriefCam active sessions limit exceeded.";
                }

                Plugin.Logger.Error(connectionStateDescription);
                SetConnectionState(false, connectionStateDescription);
            }
        }

        private void Disconnect()
        {
            try
            {
                // Logout is sent only when a session id exists. The finally block sets the state
                // to disconnected with an empty description either way, which also clears any
                // earlier error text.
                if (!string.IsNullOrEmpty(_sessionId))
                {
                    Plugin.Logger.Debug($"BriefCam Disconnect(hostAddress = {_hostAddress}; sessionId = {_sessionId}) started.");
                    SendHttpRequest($"http://{_hostAddress}/BOA/v1.0/Authentication/Logout", "DELETE");
                }
            }
            catch (Exception ex)
            {
                Plugin.Logger.Error($"BriefCam Disconnection errors: {ex.Message}.");
            }
            finally
            {
                SetConnectionState(false);
            }
        }
        /// <summary>
        /// Raises an event only when the flag or the description changes. If the client is already
        /// disconnected with "Ping failed.", a later login failure with new text raises
        /// Disconnected again. A repeated identical call raises nothing.
        /// </summary>
        private void SetConnectionState(bool isConnected, string connectionStateDescription = "")
        {
            if (_isConnected != isConnected || _connectionStateDescription != connectionStateDescription)
            {
                _isConnected = isConnected;
                _connectionStateDescription = connectionStateDescription;

                if (_isConnected.Value)
                {
                    Connected(this, _connectionStateDescription);
                }
                else
                {
                    Disconnected(this, _connectionStateDescription);
                }
            }
        }

        private string SendHttpRequest(string url, string method, string requestJson = null)
        {
            var httpRequest = (HttpWebRequest)WebRequest.Create(url);
            httpRequest.Timeout = Plugin.Configuration.HttpRequestTimeout;
            httpRequest.Method = method;
            // Every request, login included, carries the current session id as a bearer token;
            // before the first login that id is empty.
            httpRequest.Headers.Add("Authorization", $"Bearer {_sessionId}");

            // Null means no body at all. An empty string, as the keep-alive sends, sets a zero
            // content length and writes nothing.
            if (requestJson != null)
            {
                var requestAsBytes = Encoding.UTF8.GetBytes(requestJson);
                httpRequest.ContentType = "application/json; charset=UTF-8";
                httpRequest.ContentLength = requestAsBytes.Length;

                // Every occurrence of the password in the JSON is replaced before logging, even
                // inside other fields.
                if (!string.IsNullOrEmpty(_password) && requestJson.Contains(_password))
                {
                    var requestJsonWithMaskedPassword = requestJson.Replace(_password, "<hidden>");
                    Plugin.Logger.Trace($"BriefCam HTTP {httpRequest.Method} '{httpRequest.RequestUri}': {requestJsonWithMaskedPassword}");
                }
                else
                {
                    Plugin.Logger.Trace($"BriefCam HTTP {httpRequest.Method} '{httpRequest.RequestUri}': {requestJson}");
                }

                if (requestAsBytes.Length > 0)
                {
                    using (var stream = httpRequest.GetRequestStream())
                    {
                        stream.Write(requestAsBytes, 0, requestAsBytes.Length);
                    }
                }
            }
            else
            {
                Plugin.Logger.Trace($"BriefCam HTTP {httpRequest.Method} '{httpRequest.RequestUri}'.");
            }

            // Error statuses make GetResponse throw a WebException before this block is reached. A
            // 204 returns an empty string, and any other non-200 status throws with the text Ping
            // looks for.
            using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
            using (var reader = new StreamReader(httpResponse.GetResponseStream()))
            {
                Plugin.Logger.Trace($"BriefCam HTTP response status code: {httpResponse.StatusCode}");

                if (httpResponse.StatusCode == HttpStatusCode.NoContent) return string.Empty;
                if (httpResponse.StatusCode != HttpStatusCode.OK) throw new Exception($"HttpRequest returned status code: '{httpResponse.StatusCode}'.");

                var responseJson = reader.ReadToEnd();
                Plugin.Logger.Trace($"BriefCam HTTP response: {responseJson}");
                return responseJson;
            }
        }

        /// <summary>
        /// Reads the posted body and maps it onto Alert with the default-limit serializer. It
        /// answers 200 with an empty body, or 500 with an error text when reading or mapping fails.
        /// </summary>
        private void ProcessEvent(HttpListenerContext ctx)
        {
            Alert alert = null;
            var responseMessage = string.Empty;

            try
            {
                using (var reader = new StreamReader(ctx.Request.InputStream))
                {
                    var requestJson = reader.ReadToEnd();
                    Plugin.Logger.Trace($"BriefCam Received from [{ctx.Request.RemoteEndPoint}]: {requestJson}.");

                    alert = _eventsJsonSerializer.Deserialize<Alert>(requestJson);

                    ctx.Response.StatusCode = (int)HttpStatusCode.OK;
                }
            }
            catch (ThreadAbortException)
            {
                return;
            }
            catch (Exception ex)
            {
                Plugin.Logger.Error($"BriefCam Request processing failed: {ex.Message}");

                responseMessage = "Internal Server Error";
                ctx.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            }

            Plugin.Logger.Trace($"BriefCam Sending to [{ctx.Request.RemoteEndPoint}] StatusCode '{ctx.Response.StatusCode}' and message: '{responseMessage}'.");

            var buffer = Encoding.UTF8.GetBytes(responseMessage);
            ctx.Response.ContentLength64 = buffer.Length;
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
            ctx.Response.Close();

            // The Alert event is raised only after the response is closed, so the sender gets its
            // reply without waiting for subscribers. A failed parse raises nothing, and a JSON
            // body of null answers 200 but also raises nothing.
            if (alert != null)
                Alert(this, alert);
        }
    }
}
