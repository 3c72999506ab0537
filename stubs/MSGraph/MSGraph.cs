// Stand-in for Microsoft Entra sign-in and Graph mail, which can't be reached here: a small HTTP
// server on 127.0.0.1 answering the three calls Transport_MSGraph makes (client-credentials token,
// user lookup by address, sendMail). It writes every MIME message it is given to its folder as
// <sending user id>-<guid>.eml. The transport is pointed at it with the MSGraph setting "Endpoint".
//   MSGraph.exe <port> <tenant id> <app id> <client secret> <address>=<user id> ...
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace Pegasus.Scheduler.Stubs
{
    public class MSGraphStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string tenantId, appId, clientSecret;
        private readonly Dictionary<string, string> users; // address -> user id
        private readonly ConcurrentDictionary<string, bool> tokens = new ConcurrentDictionary<string, bool>();

        /// <summary>Where the messages received by sendMail are written.</summary>
        public string Folder { get; }

        public string Endpoint { get; }

        private static void Main(string[] args)
        {
            var users = args.Skip(4).Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
            var standIn = new MSGraphStandIn(int.Parse(args[0]), args[1], args[2], args[3], users, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sent"));
            Console.WriteLine("Graph stand-in at " + standIn.Endpoint + ", messages written to " + standIn.Folder + "; Ctrl+C stops it");
            Thread.Sleep(Timeout.Infinite);
        }

        public MSGraphStandIn(int port, string tenantId, string appId, string clientSecret, Dictionary<string, string> users, string folder)
        {
            Folder = folder;
            Directory.CreateDirectory(folder);
            this.tenantId = tenantId;
            this.appId = appId;
            this.clientSecret = clientSecret;
            this.users = new Dictionary<string, string>(users, StringComparer.OrdinalIgnoreCase);
            Endpoint = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Endpoint + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch { return; }
                try { Answer(context); } catch (Exception ex) { Reply(context.Response, 500, Error("InternalServerError", ex.Message)); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

            if (request.HttpMethod == "POST" && path == "/" + tenantId + "/oauth2/v2.0/token")
            {
                var form = System.Web.HttpUtility.ParseQueryString(body);
                // Entra also requires a scope for this grant; the stub ignores scope and any other
                // form field, checking only these three.
                if (form["grant_type"] != "client_credentials" || form["client_id"] != appId || form["client_secret"] != clientSecret)
                {
                    Reply(context.Response, 401, JsonConvert.SerializeObject(new { error = "invalid_client", error_description = "Invalid client id or secret." }));
                    return;
                }
                string token = Guid.NewGuid().ToString("N");
                // Tokens stay valid until the process ends, whereas tokens from Entra expire after
                // the expires_in seconds.
                tokens[token] = true;
                Reply(context.Response, 200, JsonConvert.SerializeObject(new { token_type = "Bearer", expires_in = 3599, access_token = token }));
                return;
            }

            string auth = request.Headers["Authorization"] ?? string.Empty;
            if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth.Substring(7)))
            {
                Reply(context.Response, 401, Error("InvalidAuthenticationToken", "Access token is missing or invalid."));
                return;
            }

            if (request.HttpMethod == "GET" && path == "/v1.0/users")
            {
                // Only a filter that starts with mail eq '...' is read, and anything after it is
                // ignored; any other filter, or none, gives an empty value list, whereas Graph
                // evaluates the whole OData filter.
                Match filter = Regex.Match(request.QueryString["$filter"] ?? string.Empty, "^mail eq '((?:[^']|'')*)'");
                string address = filter.Groups[1].Value.Replace("''", "'");
                var found = new List<object>();
                if (users.TryGetValue(address, out string id)) found.Add(new { id, mail = address });
                Reply(context.Response, 200, JsonConvert.SerializeObject(new Dictionary<string, object> { { "value", found } }));
                return;
            }

            Match match = Regex.Match(path, "^/v1.0/users/([^/]+)/sendMail$");
            if (request.HttpMethod == "POST" && match.Success)
            {
                string userId = Uri.UnescapeDataString(match.Groups[1].Value);
                // Graph also accepts a userPrincipalName in this path; the stub accepts only the
                // ids held in the users map.
                if (!users.ContainsValue(userId))
                {
                    Reply(context.Response, 404, Error("ErrorInvalidUser", "The requested user '" + userId + "' is invalid."));
                    return;
                }
                // Graph also accepts a JSON message; here the body is always decoded as base64
                // MIME, so a JSON message fails the decode and gets a 500.
                File.WriteAllBytes(Path.Combine(Folder, userId + "-" + Guid.NewGuid().ToString("N") + ".eml"), Convert.FromBase64String(body));
                Reply(context.Response, 202, string.Empty);
                return;
            }

            Reply(context.Response, 404, Error("ResourceNotFound", "Unknown resource " + path));
        }

        private static string Error(string code, string message)
        {
            return JsonConvert.SerializeObject(new { error = new { code, message } });
        }

        private static void Reply(HttpListenerResponse response, int status, string json)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
