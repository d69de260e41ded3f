/*
 * Wraps the connector's HTTP calls to the server's /api/localconnector/ endpoints: authentication,
 * site and link lookup, data upload, batched event-log upload and connection tests. The
 * constructor builds one shared HttpClient from the proxy settings in AppState.Config.
 * ValidateUser, Sites, GetLinks, SendData and SendEventLog all reuse that client, while the
 * TestConnection methods build their own clients and leave it alone. ValidateUser saves the
 * returned key and unique code into AppState.Config, so later calls made without an explicit key
 * use that stored ApiKey. Failures are reported through AppState.WriteEvent, which itself feeds
 * SendEventLog, and come back as empty lists, false or an invalid AuthResponse instead of
 * exceptions.
 */
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Models.Utils;
using PELDERIX.LocalConnector.Service.Utils;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PELDERIX.LocalConnector.Service
{
    public class AppService
    {

        /// <summary>
        /// Logger registered under the name "*"; in this class only SendEventLog writes to it.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger("*");
        private HttpClient client;
        /// <summary>
        /// Machine and user name joined by a slash, in the form machine/user, sent as X-Machine
        /// with each upload.
        /// </summary>
        private static string Machine { get { return Environment.MachineName + "/" + Environment.UserName; } }
        private static string OSName { get { return String.Format("{0}", Environment.OSVersion.Platform); } }
        private static string OSVersion { get { return String.Format("{0}", Environment.OSVersion.Version); } }
        /// <summary>
        /// Version of the entry assembly, sent as the default "version" header and as X-Version;
        /// the null-conditional makes it null when there is no entry assembly.
        /// </summary>
        private static string Version { get { return Assembly.GetEntryAssembly()?.GetName().Version.ToString(); } }

        /// <summary>
        /// Buffer of event-log messages that SendEventLog fills until it holds 50, then posts in
        /// one request and empties.
        /// </summary>
        private List<string> PendingMessages = new List<string>();

        /// <summary>
        /// Builds the shared client right away, so AppState.Config must already hold the proxy
        /// settings when an instance is created.
        /// </summary>
        public AppService()
        {
            InitConnectionSettings();
        }
        /// <summary>
        /// Sends the credentials as a Base64 token of the UTF-8 text "username:password" in the
        /// query string, so "a" and "b" become token=YTpi; no access_key header is added here.
        /// </summary>
        public async Task<AuthResponse> ValidateUser(string username, string password)
        {
            try
            {
                string token = String.Format("{0}:{1}", username, password);
                token = Convert.ToBase64String(Encoding.UTF8.GetBytes(token));
                var response = await client.PostAsync("authenticate?token=" + token, null);

                if (response.IsSuccessStatusCode)
                {
                    var authresponse = response.Content.ReadAsAsync<AuthResponse>().Result;
                    // Only a valid answer changes stored state: key, site name and unique code are
                    // written to the config file before returning.
                    if (authresponse.Valid)
                    {
                        Service.AppState.Config.ApiKey = authresponse.Key;
                        Service.AppState.Config.SiteName = authresponse.SiteName;
                        Service.AppState.Config.UniqueCode = authresponse.UniqueCode;
                        Service.AppState.ConfigSave();
                        // Remove comes first because Add would append a second cntr-id value
                        // beside the one InitConnectionSettings may already have set.
                        client.DefaultRequestHeaders.Remove("cntr-id");
                        client.DefaultRequestHeaders.Add("cntr-id", Service.AppState.Config.UniqueCode);
                        return authresponse;
                    }
                    else
                    {
                        // An invalid answer is returned as the server sent it, and the stored
                        // config is left untouched.
                        return authresponse;
                    }
                }
                else
                {
                    // Body and reason phrase are joined with no separator, so a body of "Denied"
                    // and a reason of "Unauthorized" give the message "DeniedUnauthorized".
                    var result = response.Content.ReadAsStringAsync().Result;
                    result += String.IsNullOrWhiteSpace(response.ReasonPhrase) ? "" : response.ReasonPhrase;
                    return new AuthResponse { Valid = false, Message = result };
                }

            }
            catch (Exception ex)
            {
                Service.AppState.WriteEvent("ValidateUser: " + Common.GetInnerMostException(ex));
                Console.Write(ex.Message);
                Console.Write(ex.StackTrace);
            }
            // Reached only after an exception, because every other branch returns earlier.
            return new AuthResponse { Valid = false, Message = "Unknown error" };
        }

        /// <summary>
        /// Sends only the client's default headers (Accept, version and cntr-id when set), with no
        /// access_key.
        /// </summary>
        public async Task<List<UserSite>> Sites()
        {
            try
            {
                var response = await client.GetAsync("sites");

                if (response.IsSuccessStatusCode)
                {
                    var sites = await response.Content.ReadAsAsync<List<UserSite>>();
                    return sites;
                }
                else
                {
                    var error = response.Content.ReadAsStringAsync().Result;
                    error += String.IsNullOrWhiteSpace(response.ReasonPhrase) ? "" : response.ReasonPhrase;
                    AppState.WriteEvent("Sites: " + error);
                }

            }
            catch (Exception ex)
            {
                AppState.WriteEvent("Sites: " + Common.GetInnerMostException(ex));
                Console.Write(ex.Message);
                Console.Write(ex.StackTrace);
            }
            // An empty list is returned on any failure, so callers cannot tell an error apart from
            // having no sites.
            return new List<UserSite>();
        }

        public async Task<List<IntegrationLink>> GetLinks(string apiKey = null)
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, "links");
                // The key is set on this request only; with no argument, the key saved by
                // ValidateUser is used.
                request.Headers.Add("access_key", apiKey ?? AppState.Config.ApiKey);

                var response = await client.SendAsync(request);
                // The username header is copied into the in-memory config whatever the status
                // code, but it is not saved to file here.
                if (response.Headers.Contains("username"))
                {
                    var username = response.Headers.GetValues("username")?.FirstOrDefault();
                    AppState.Config.Username = username;
                }
                if (response.IsSuccessStatusCode)
                {
                    var sites = await response.Content.ReadAsAsync<List<IntegrationLink>>();
                    return sites;
                }
                else
                {
                    var error = response.Content.ReadAsStringAsync().Result;
                    error += String.IsNullOrWhiteSpace(response.ReasonPhrase) ? "" : response.ReasonPhrase;
                    AppState.WriteEvent("GetLinks: " + error);
                }                

            }
            catch (Exception ex)
            {
                AppState.WriteEvent("GetLinks: " + Common.GetInnerMostException(ex));
                Console.Write(ex.Message);
                Console.Write(ex.StackTrace);
            }
            return new List<IntegrationLink>();
        }

        /// <summary>
        /// Blocks the calling thread until the upload finishes or the 10-second token cancels it,
        /// and returns true only on a success status.
        /// </summary>
        public bool SendData(int linkId, List<string> filedata, string apiKey = null)
        {
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "ReceiveData");
                request.Headers.Add("access_key", apiKey ?? AppState.Config.ApiKey);
                request.Headers.Add("X-Machine", Machine);
                request.Headers.Add("X-Version", Version);
                request.Headers.Add("X-OSName", OSName);
                request.Headers.Add("X-OSVersion", OSVersion);
                // Body is JSON of UploadData, pairing the link id with the raw lines to upload.
                request.Content = new StringContent(JsonConvert.SerializeObject(new UploadData { LinkId = linkId, Lines = filedata }), Encoding.UTF8, "application/json");

                var cts = new CancellationTokenSource(10000);
                
                var response = client.SendAsync(request, cts.Token).Result;
                if (response.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    result += String.IsNullOrWhiteSpace(response.ReasonPhrase) ? "" : response.ReasonPhrase;
                    AppState.WriteEvent("SendData: " + result);
                    return false;
                }

            }
            catch (Exception ex)
            {
                // A timeout is recognised by its exception text and returns false without writing
                // an event; any other exception is logged and falls through to the final false.
                if (Common.GetInnerMostException(ex).Contains("A task was canceled"))
                {
                    //ignore
                    return false;
                }
                else
                {
                    AppState.WriteEvent("SendData: " + Common.GetInnerMostException(ex));
                    Console.Write(ex.Message);
                    Console.Write(ex.StackTrace);
                }
               
            }
            return false;
        }

        /// <summary>
        /// Checks the given proxy settings on a separate client and reports the outcome as text,
        /// without changing the shared client or the config. The flags are tested in order none,
        /// auto-detect, manual; if all are false, the plain HttpClient made first is used.
        /// </summary>
        public async Task<string> TestConnection(bool proxyNone, bool hasProxyAutoDetect, bool hasProxyManual, string server, string port, string username, string password, string domain)
        {
            try
            {
                HttpClient client = new HttpClient();

                if (proxyNone)
                {
                    System.Net.CookieContainer cookies = new CookieContainer();
                    client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true });
                }
                else if (hasProxyAutoDetect)
                {
                    System.Net.CookieContainer cookies = new CookieContainer();
                    client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true, UseDefaultCredentials = true, UseProxy = true });
                }
                else if (hasProxyManual)
                {
                    string proxyserver = server + (!String.IsNullOrEmpty(port) ? ":" + port : "");
                    System.Net.CookieContainer cookies = new CookieContainer();
                    client = new HttpClient(new HttpClientHandler
                    {
                        CookieContainer = cookies, UseCookies = true, UseDefaultCredentials = false, UseProxy = true,
                        Proxy = new WebProxy
                        {
                            Address = new Uri(proxyserver), Credentials = new NetworkCredential(username, password, domain)
                        }
                    });
                }

                // Basepath comes from appSettings and must not end in a slash, because
                // "/api/localconnector/" is appended to it directly.
                client.BaseAddress = new Uri(ConfigurationManager.AppSettings["Basepath"] + "/api/localconnector/");
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                var response = await client.GetAsync("test");

                if (response.IsSuccessStatusCode)
                {
                    return "Connection successful";
                }
                else
                {
                    // Failure text has the form "StatusCode : body : reason", for example
                    // "NotFound : <body> : Not Found".
                    return String.Format("{0} : {1} : {2}", response.StatusCode.ToString(), response.Content.ReadAsStringAsync().Result, response.ReasonPhrase);
                }

            }
            catch (Exception ex)
            {
                AppState.WriteEvent("TestConnection: " + Common.GetInnerMostException(ex));
                // The exception message is returned as the result, so callers always get a string.
                return ex.Message;
            }

        }

        /// <summary>
        /// Runs the no-proxy and auto-proxy checks one after the other, blocking, prints each
        /// result to the console and always returns "done".
        /// </summary>
        public string TestConnection()
        {
            Console.WriteLine("Testing Connection With no Proxy");
            Console.WriteLine(this.TestConnection_NoProxy());

            Console.WriteLine("Testing Connection With Auto Proxy");
            Console.WriteLine(this.TestConnection_AutoProxy());

            return "done";
        }

        /// <summary>
        /// Uses a default handler and ignores the proxy settings in Config.
        /// </summary>
        public string TestConnection_NoProxy()
        {
            try
            {
                HttpClient client = new HttpClient();

                client.BaseAddress = new Uri(ConfigurationManager.AppSettings["Basepath"] + "/api/localconnector/");
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

               
                Console.WriteLine("b4 call " + client.BaseAddress);


                var response = client.GetAsync("test").Result;

                if (response.IsSuccessStatusCode)
                {
                    return "Connection successful";
                }
                else
                {
                    return String.Format("{0} : {1} : {2}", response.StatusCode.ToString(), response.Content.ReadAsStringAsync().Result, response.ReasonPhrase);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine("in2 exceptn");
                Console.WriteLine(Common.GetInnerMostException(ex));
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return ex.Message;
            }

        }

        /// <summary>
        /// Uses the system proxy with the current user's default credentials, as the auto-detect
        /// branch does elsewhere.
        /// </summary>
        public string TestConnection_AutoProxy()
        {
            try
            {
                HttpClient client = new HttpClient();

                System.Net.CookieContainer cookies = new CookieContainer();
                client = new HttpClient(new HttpClientHandler { CookieContainer = cookies, UseCookies = true, UseDefaultCredentials = true, UseProxy = true });

                client.BaseAddress = new Uri(ConfigurationManager.AppSettings["Basepath"] + "/api/localconnector/");
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                Console.WriteLine("b4 call " + client.BaseAddress);

                
                var response = client.GetAsync("test").Result;

                if (response.IsSuccessStatusCode)
                {
                    return "Connection successful";
                }
                else
                {
                    return String.Format("{0} : {1} : {2}", response.StatusCode.ToString(), response.Content.ReadAsStringAsync().Result, response.ReasonPhrase);
                }

            }
            catch (Exception ex)
            {
                Console.WriteLine(Common.GetInnerMostException(ex));
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);
                return ex.Message;
            }

        }

        /// <summary>
        /// Replaces the shared client with one built from the current Config. Auto-detect takes
        /// priority over manual proxy, and when neither is set only a cookie container is
        /// configured. It is public, so it can be called again after the proxy settings change.
        /// </summary>
        public void InitConnectionSettings()
        {
            client = new HttpClient();
            CookieContainer cookies = new CookieContainer();
            HttpClientHandler httpClientHandler = new HttpClientHandler { CookieContainer = cookies, UseCookies = true };

            if (AppState.Config.ProxyAutoDetect)
            {
                httpClientHandler = new HttpClientHandler { CookieContainer = cookies, UseCookies = true, UseDefaultCredentials = true, UseProxy = true };
            }
            else if (AppState.Config.ProxyManual)
            {
                string proxyserver = AppState.Config.ProxyServer + (!String.IsNullOrEmpty(AppState.Config.ProxyPort) ? ":" + AppState.Config.ProxyPort : "");
                httpClientHandler = new HttpClientHandler
                {
                    CookieContainer = cookies, UseCookies = true, UseDefaultCredentials = false, UseProxy = true,
                    Proxy = new WebProxy
                    {
                        Address = new Uri(proxyserver), 
                        Credentials = new NetworkCredential(AppState.Config.ProxyUsername, AppState.Config.ProxyPassword, AppState.Config.ProxyDomain)
                    }
                };
            }
            client = new HttpClient(httpClientHandler);
            client.BaseAddress = new Uri(ConfigurationManager.AppSettings["Basepath"] + "/api/localconnector/");
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // Every request on the shared client carries the version header.
            client.DefaultRequestHeaders.Add("version", Version);

            // cntr-id is added only once a unique code is stored; before linking, requests go
            // without it.
            if (!String.IsNullOrEmpty(AppState.Config.UniqueCode))
            {
                client.DefaultRequestHeaders.Add("cntr-id", AppState.Config.UniqueCode);
            }
        }

        /// <summary>
        /// Calls 1 to 49 only buffer their message; the 50th posts all 50 at once. The whole batch
        /// goes out under the key given to the call that fills it, even when earlier messages were
        /// queued for other links.
        /// </summary>
        internal void SendEventLog(string message, string apiKey = null)
        {


            PendingMessages.Add(message);

            if (PendingMessages.Count < 50) //only send msgs in batches of 50
                return;

            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "LogEventActivity");
                request.Headers.Add("access_key", apiKey ?? AppState.Config.ApiKey);
                request.Content = new StringContent(JsonConvert.SerializeObject(PendingMessages), Encoding.UTF8, "application/json");

                // Five-second limit, after which the post is cancelled and handled as a timeout
                // below.
                var cts = new CancellationTokenSource(5000);
                var response = client.SendAsync(request, cts.Token).Result;
                if (!response.IsSuccessStatusCode)
                {
                    var result = response.Content.ReadAsStringAsync().Result;
                    result += String.IsNullOrWhiteSpace(response.ReasonPhrase) ? "" : response.ReasonPhrase;
                    // A rejected batch is written only to the log4net logger, not to WriteEvent.
                    log.Error(result);
                }
            }
            catch (Exception ex)
            {
                // A timeout returns without reporting, but the finally block still empties the
                // buffer, so that batch is dropped.
                if (Common.GetInnerMostException(ex).Contains("A task was canceled"))
                {
                    //ignore
                    return;
                }
                // The buffer is emptied before the WriteEvent calls below, which come back into
                // SendEventLog and add their own messages to it.
                PendingMessages.Clear();
                AppState.WriteEvent("SendEventLog: " + Common.GetInnerMostException(ex));
                AppState.WriteEvent("SendEventLog: " + ex.Message);
                AppState.WriteEvent("SendEventLog: " + ex.StackTrace);

                log.Error(ex.Message, ex);
            }
            finally
            {
                // Runs after every attempt, whether it succeeded, failed or timed out, so the
                // buffer never keeps more than one batch.
                PendingMessages.Clear();
            }

        }

    }
}
