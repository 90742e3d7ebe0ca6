// Stand-in for a BriefCam video-analytics server, which can't be had here. It answers, for
// real, the REST calls that the plug-in's BriefCam class makes and no others: logins with
// sessions kept in memory (a restart loses them), keep-alives, logouts, and the cameras,
// read from a JSON file at each request. It prints each request and the status it answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace BriefCamServer
{
    public static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        private static readonly HashSet<string> Sessions = new HashSet<string>();

        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("usage: BriefCamServer.exe <prefix> <username> <password> <camerasFile> [maxSessions]");
                return 2;
            }
            int maxSessions = args.Length > 4 ? int.Parse(args[4]) : int.MaxValue;

            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine($"BriefCam stand-in listening on {args[0]}");

            while (true)
            {
                var ctx = listener.GetContext();
                string body = null;
                int status;
                try
                {
                    status = Answer(ctx.Request, args, maxSessions, out body);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Failed: {ex.Message}");
                    status = 500;
                }

                try
                {
                    ctx.Response.StatusCode = status;
                    if (body != null)
                    {
                        var buffer = Encoding.UTF8.GetBytes(body);
                        ctx.Response.ContentType = "application/json";
                        ctx.Response.ContentLength64 = buffer.Length;
                        ctx.Response.OutputStream.Write(buffer, 0, buffer.Length);
                    }
                    ctx.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // HttpListener has answered this request itself (411 for a POST without a length).
                }
                Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} {ctx.Response.StatusCode}");
            }
        }

        private static int Answer(HttpListenerRequest request, string[] args, int maxSessions, out string body)
        {
            body = null;
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            var sessionId = authorization.StartsWith("Bearer ") ? authorization.Substring("Bearer ".Length) : string.Empty;

            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /BOA/v1.0/Authentication/Login":
                    string requestJson;
                    using (var reader = new StreamReader(request.InputStream))
                        requestJson = reader.ReadToEnd();
                    var login = Json.Deserialize<Dictionary<string, string>>(requestJson);
                    if (login["UserName"] != args[1] || login["Password"] != args[2]) return 401;
                    if (Sessions.Count >= maxSessions) return 412;
                    var newSessionId = Guid.NewGuid().ToString();
                    Sessions.Add(newSessionId);
                    body = Json.Serialize(new Dictionary<string, string> { { "SessionId", newSessionId } });
                    return 200;

                case "POST /BOA/v1.0/Authentication/KeepAlive":
                    return Sessions.Contains(sessionId) ? 204 : 401;

                case "DELETE /BOA/v1.0/Authentication/Logout":
                    Sessions.Remove(sessionId);
                    return 204;

                case "GET /BOA/v1.0/Cameras":
                    if (!Sessions.Contains(sessionId)) return 401;
                    var cameras = Json.DeserializeObject(File.ReadAllText(args[3]));
                    body = Json.Serialize(new Dictionary<string, object> { { "Cameras", cameras } });
                    return 200;
            }
            return 404;
        }
    }
}
