// Stand-in for the remote local-connector API ({Basepath}/api/localconnector/), which can't be had
// here. An HttpListener serves the calls AppService and Log4netApiAppender make, from its data file
// (users, sites, links), and appends what it receives to files in its output folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PELDERIX.LocalConnector.Models;

namespace ApiServer
{
    public class ApiUser
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Key { get; set; }
        public string SiteName { get; set; }
        public string UniqueCode { get; set; }
        public List<int> SiteIds { get; set; } = new List<int>();
    }

    public class ApiData
    {
        public List<ApiUser> Users { get; set; } = new List<ApiUser>();
        public List<UserSite> Sites { get; set; } = new List<UserSite>();
        public List<IntegrationLink> Links { get; set; } = new List<IntegrationLink>();
    }

    public class Server
    {
        const string Root = "/api/localconnector/";
        readonly HttpListener listener = new HttpListener();
        readonly ApiData data;
        readonly string outputFolder;
        readonly object writeLock = new object();

        public Server(string prefix, string dataFile, string outputFolder)
        {
            listener.Prefixes.Add(prefix);
            data = JsonConvert.DeserializeObject<ApiData>(File.ReadAllText(dataFile));
            this.outputFolder = outputFolder;
            Directory.CreateDirectory(outputFolder);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (HttpListenerException) { return; }
                    catch (ObjectDisposedException) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var response = context.Response;
            try
            {
                string path = request.Url.AbsolutePath;
                string call = path.StartsWith(Root, StringComparison.OrdinalIgnoreCase) ? path.Substring(Root.Length).ToLowerInvariant() : "";
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();

                switch (request.HttpMethod + " " + call)
                {
                    case "GET test":
                        Reply(response, 200, "OK");
                        break;
                    case "POST authenticate":
                        Reply(response, 200, Authenticate(request.QueryString["token"]));
                        break;
                    case "GET sites":
                        var connector = data.Users.FirstOrDefault(u => u.UniqueCode == request.Headers["cntr-id"]);
                        if (connector == null)
                            Reply(response, 401, "Unknown connector");
                        else
                            Reply(response, 200, data.Sites.Where(s => connector.SiteIds.Contains(s.Id)).ToList());
                        break;
                    case "GET links":
                        var user = data.Users.FirstOrDefault(u => u.Key == request.Headers["access_key"]);
                        if (user == null)
                        {
                            Reply(response, 401, "Unknown access key");
                            break;
                        }
                        response.AddHeader("username", user.Username);
                        Reply(response, 200, data.Links.Where(l => user.SiteIds.Contains(l.SiteId)).ToList());
                        break;
                    case "POST receivedata":
                        var upload = JsonConvert.DeserializeObject<UploadData>(body);
                        var link = data.Links.FirstOrDefault(l => l.Id == upload.LinkId);
                        if (link == null || link.ApiKey != request.Headers["access_key"])
                        {
                            Reply(response, 401, "Unknown link or access key");
                            break;
                        }
                        Append("link-" + link.Id + ".txt", upload.Lines);
                        Reply(response, 200, true);
                        break;
                    case "POST logeventactivity":
                        string key = request.Headers["access_key"];
                        Append("events.txt", JsonConvert.DeserializeObject<List<string>>(body).Select(m => key + "\t" + m));
                        Reply(response, 200, true);
                        break;
                    case "POST logerrors":
                        Append("errors.txt", JArray.Parse(body).Select(e => e.ToString(Formatting.None)));
                        Reply(response, 200, true);
                        break;
                    default:
                        Reply(response, 404, "Not found");
                        break;
                }
            }
            catch (Exception ex)
            {
                Reply(response, 500, ex.Message);
            }
        }

        AuthResponse Authenticate(string token)
        {
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(token ?? "")).Split(new[] { ':' }, 2);
            var user = data.Users.FirstOrDefault(u => credentials.Length == 2 && u.Username == credentials[0] && u.Password == credentials[1]);
            if (user == null)
                return new AuthResponse { Valid = false, Message = "Invalid username or password" };
            return new AuthResponse { Valid = true, Key = user.Key, SiteName = user.SiteName, UniqueCode = user.UniqueCode };
        }

        void Append(string fileName, IEnumerable<string> lines)
        {
            lock (writeLock)
                File.AppendAllLines(Path.Combine(outputFolder, fileName), lines);
        }

        static void Reply(HttpListenerResponse response, int status, object content)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content));
            response.StatusCode = status;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://localhost:5080/";
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json");
            string outputFolder = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "output");
            new Server(prefix, dataFile, outputFolder).Start();
            Console.WriteLine("API stand-in listening on {0}, data {1}, output {2}", prefix, dataFile, outputFolder);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
