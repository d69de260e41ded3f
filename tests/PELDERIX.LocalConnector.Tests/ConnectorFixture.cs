using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using log4net.Config;
using Newtonsoft.Json;
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Service;
using PELDERIX.LocalConnector.Service.Utils;
using PELDERIX.LocalConnector.WindowsService;
using Xunit;

namespace PELDERIX.LocalConnector.Tests
{
    /// <summary>
    /// The API stand-in on the tests' Basepath, log4net set up from the program's own config, and one
    /// LinkService started as the program starts it, linked to the stand-in's user.
    /// </summary>
    public class ConnectorFixture : IDisposable
    {
        public const string Username = "tester", Password = "secret";
        /// <summary>
        /// Root gets a new GUID per fixture, so a run never sees files left by an earlier one;
        /// Inbox38 is the folder of link 1 and Inbox45 that of link 2.
        /// </summary>
        public readonly string Root, Output, Inbox38, Inbox45;
        public readonly LinkService Service = new LinkService();
        public readonly bool Started;
        readonly ApiServer.Server server;

        public ConnectorFixture()
        {
            string folder = Root = Path.Combine(Path.GetTempPath(), "localconnector-tests-" + Guid.NewGuid().ToString("N"));
            Output = Path.Combine(folder, "output");
            Inbox38 = Directory.CreateDirectory(Path.Combine(folder, "inbox38")).FullName;
            Inbox45 = Directory.CreateDirectory(Path.Combine(folder, "inbox45")).FullName;
            var data = new ApiServer.ApiData
            {
                Users = { new ApiServer.ApiUser { Username = Username, Password = Password, Key = "USER-KEY", SiteName = "Test Site", UniqueCode = "CNTR-T", SiteIds = { 1 } } },
                Sites = { new UserSite { Id = 1, Name = "Test Site" } },
                Links =
                {
                    new IntegrationLink { Id = 1, Source = IntegrationLink.SourceEnum.LocalConnector_FileMonitor, SiteId = 1, ApiPath = Inbox38, Attr2 = "*.csv", Attr4 = "3600", ApiKey = "LINK-KEY-1" },
                    new IntegrationLink { Id = 2, Source = IntegrationLink.SourceEnum.LocalConnector_Infusion, SiteId = 1, ApiPath = Inbox45, Attr2 = "*.csv", Attr4 = "3600", ApiKey = "LINK-KEY-2" },
                    new IntegrationLink { Id = 3, Source = IntegrationLink.SourceEnum.LocalConnector_FileMonitor, SiteId = 2, ApiKey = "LINK-KEY-3" },
                }
            };
            string dataFile = Path.Combine(folder, "data.json");
            File.WriteAllText(dataFile, JsonConvert.SerializeObject(data));
            server = new ApiServer.Server("http://localhost:5081/", dataFile, Output);
            server.Start();

            // The program's own config file has to sit beside the test assembly, since the path is
            // built from the AppDomain base directory.
            XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PELDERIX.LocalConnector.WindowsService.exe.config")));
            AppState.ResetProfile();
            AppState.ClearFileToRestartMonitors();
            // Linking comes after the profile reset and before Start, so Start finds a saved
            // config and logs that it is loading it.
            Link();
            // Written before Start so the monitor for link 1 has to pick it up on start-up rather
            // than by watching; a test expects it in link-1.txt and then in Processed.
            File.WriteAllLines(Path.Combine(Inbox38, "before-start.csv"), new[] { "id,value", "1,swept" });
            // Kept as a field rather than asserted here, so a failed start shows up as a failing
            // test instead of a fixture error.
            Started = Service.Start();
        }

        public AuthResponse Link()
        {
            return new PELDERIXApiService().Authenticate(Username, Password).Result;
        }

        public string[] Received(string fileName)
        {
            string path = Path.Combine(Output, fileName);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        public static int EventMark()
        {
            // EventsSince(EventMark()) skips the entries present at the mark, so it gives only the
            // events added later, as long as the queue keeps its earlier entries.
            return AppState.cq.Count;
        }

        public static List<string> EventsSince(int mark)
        {
            return AppState.cq.Skip(mark).Select(e => e.Message).ToList();
        }

        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            // Polls every 100 ms until the deadline, then checks once more, so a condition that
            // turns true right at the end still passes; 15 seconds gives about 150 tries.
            for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                if (condition())
                    return true;
            }
            return condition();
        }

        public void Dispose()
        {
            Service.Stop();
            // Mono's net.pipe listener keeps a thread pool thread waiting for a connection after the
            // host has closed, and unloading the tests' AppDomain while it waits can crash mono.
            // One connection ends that wait.
            using (var pipe = new NamedPipeClientStream(".", "PipePELDERIXApiService"))
            {
                try { pipe.Connect(1000); } catch (TimeoutException) { }
            }
            server.Stop();
        }
    }

    /// <summary>
    /// xUnit creates one ConnectorFixture for every class marked [Collection("connector")] and runs
    /// those tests one after another, so they all share one started service and see each other's
    /// changes.
    /// </summary>
    [CollectionDefinition("connector")]
    public class ConnectorCollection : ICollectionFixture<ConnectorFixture>
    {
    }
}
