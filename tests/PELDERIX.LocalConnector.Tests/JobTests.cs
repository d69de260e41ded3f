using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading.Tasks;
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Service;
using PELDERIX.LocalConnector.Service.Utils;
using PELDERIX.LocalConnector.WindowsService;
using PELDERIX.LocalConnector.WindowsService.Workers;
using Xunit;
using static PELDERIX.LocalConnector.Tests.ConnectorFixture;

namespace PELDERIX.LocalConnector.Tests
{
    /// <summary>One test for each job the connector offers, through the classes the program joins.</summary>
    [Collection("connector")]
    public class JobTests
    {
        readonly ConnectorFixture fixture;
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets its own
        /// PELDERIXApiService.
        /// </summary>
        readonly PELDERIXApiService api = new PELDERIXApiService();

        public JobTests(ConnectorFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void Service_start_opens_the_pipe_loads_config_and_starts_a_monitor_per_link()
        {
            Assert.True(fixture.Started);
            Assert.Equal(CommunicationState.Opened, fixture.Service.serviceHost.State);
            // Reads from 0 so the events logged while the fixture started are found, whichever
            // tests ran first.
            var events = EventsSince(0);
            Assert.Contains("net.pipe open", events);
            Assert.Contains("Init: Config File found. Loading...", events);
            Assert.Contains(events, e => e.StartsWith("Starting : Link - monitoring..'" + fixture.Inbox38 + "'"));
            Assert.Contains(events, e => e.StartsWith("Starting : Link - monitoring..'" + fixture.Inbox45 + "'"));
            Assert.True(api.Connect());
        }

        [Fact]
        public void Connection_check_reaches_the_api_with_no_proxy_and_auto_proxy()
        {
            var console = Console.Out;
            var output = new StringWriter();
            // Console output is captured to count the success lines; the finally block restores it
            // even if TestConnection throws, so later tests keep writing to the real console.
            Console.SetOut(output);
            try
            {
                Assert.Equal("done", new AppService().TestConnection());
            }
            finally
            {
                Console.SetOut(console);
            }
            // Exactly two lines must read "Connection successful": one for each connection the
            // test name names, with no proxy and with auto proxy.
            Assert.Equal(2, output.ToString().Split('\n').Count(l => l.Trim() == "Connection successful"));
        }

        [Fact]
        public async Task Authenticate_links_the_connector_and_a_wrong_password_is_refused()
        {
            // Unlinks first, so the refusal is checked from an unlinked state; otherwise IsLinked
            // could still be true from the fixture's link.
            api.Shutdown();
            var refused = await api.Authenticate(Username, "wrong");
            Assert.False(refused.Valid);
            Assert.Equal("Invalid username or password", refused.Message);
            Assert.False(api.IsLinked());

            var linked = await api.Authenticate(Username, Password);
            Assert.True(linked.Valid);
            Assert.True(api.IsLinked());
            Assert.Equal("USER-KEY", api.Config().ApiKey);
            Assert.Equal("Test Site", api.Config().SiteName);
            var saved = File.ReadAllText(FileHelper.ConfigFilePath);
            // The expected text has a space after each colon, so these checks depend on the config
            // file being written with that formatting.
            Assert.Contains("\"ApiKey\": \"USER-KEY\"", saved);
            Assert.Contains("\"UniqueCode\": \"CNTR-T\"", saved);
        }

        [Fact]
        public async Task Sites_lists_the_sites_of_the_linked_connector()
        {
            fixture.Link();
            var sites = await api.Sites();
            Assert.Equal("Test Site", Assert.Single(sites).Name);
        }

        [Fact]
        public void Monitors_upload_swept_and_new_files_then_archive_them()
        {
            // The file the fixture wrote before Start; its archived copy keeps the original name
            // after a dash, hence the "*-" pattern.
            Assert.Equal(new[] { "id,value", "1,swept" }, fixture.Received("link-1.txt"));
            Assert.Single(Directory.GetFiles(Path.Combine(fixture.Inbox38, "Processed"), "*-before-start.csv"));

            File.WriteAllLines(Path.Combine(fixture.Inbox45, "new.csv"), new[] { "id,value", "2,watched" });
            // Waits for the folder to exist before listing it, since Directory.GetFiles throws on
            // a missing folder.
            Assert.True(WaitFor(() => Directory.Exists(Path.Combine(fixture.Inbox45, "Processed"))
                && Directory.GetFiles(Path.Combine(fixture.Inbox45, "Processed"), "*-new.csv").Any()));
            Assert.Equal(new[] { "id,value", "2,watched" }, fixture.Received("link-2.txt"));
            // The inbox has to be empty, so the file was moved out rather than copied.
            Assert.Empty(Directory.GetFiles(fixture.Inbox45));
            Assert.Equal(new[] { 1, 2 }, api.Links().Select(l => l.Id));
        }

        [Fact]
        public void RestartMonitors_stops_reloads_and_starts_the_monitors_again()
        {
            fixture.Link();
            // Clears the username so the last assert shows the restart set it again.
            api.Config().Username = null;
            int mark = EventMark();
            Assert.True(api.RestartMonitors());
            // The restart marker file going away is taken as the sign that the restart has
            // finished.
            Assert.True(WaitFor(() => !File.Exists(FileHelper.RestartMonitorsFilePath)));
            var events = EventsSince(mark);
            int stopped = events.FindIndex(e => e.StartsWith("Stopped : Link - monitoring..'" + fixture.Inbox38 + "'"));
            int started = events.FindLastIndex(e => e.StartsWith("Starting : Link - monitoring..'" + fixture.Inbox38 + "'"));
            // The stop must come before the last start: stop at 0 and start at 3 passes, while a
            // missing stop gives -1 and fails.
            Assert.InRange(stopped, 0, started - 1);
            Assert.Equal(Username, api.Config().Username);
        }

        [Fact]
        public async Task Proxy_settings_are_tested_saved_with_the_password_encrypted_and_used()
        {
            fixture.Link();
            Assert.Equal("Connection successful", await api.TestConnection(true, false, false, null, null, null, null, null));
            // Reads the private field by reflection to show that saving proxy settings puts a new
            // object in AppService's client.
            var client = typeof(AppService).GetField("client", BindingFlags.NonPublic | BindingFlags.Instance);
            var before = client.GetValue(AppState.WebAppService);
            try
            {
                Assert.True(api.SaveProxySettings(false, false, true, "http://localhost", "1", "proxyuser", "proxy-secret", "corp"));
                Assert.NotSame(before, client.GetValue(AppState.WebAppService));
                var saved = File.ReadAllText(FileHelper.ConfigFilePath);
                Assert.Contains("\"ProxyPasswordHash\"", saved);
                Assert.DoesNotContain("proxy-secret", saved);

                // Reloads from the saved file, so the manual flag and the decrypted password shown
                // below come from disk, not from memory.
                AppState.Init();
                Assert.True(api.Config().ProxyManual);
                Assert.Equal("proxy-secret", api.Config().ProxyPassword);
            }
            finally
            {
                // Saves the first flag set and no proxy details again, so later tests don't go
                // through the manual proxy saved above.
                Assert.True(api.SaveProxySettings(true, false, false, null, null, null, null, null));
            }
        }

        [Fact]
        public void Events_are_sent_in_fifties_and_the_newest_fifty_come_first()
        {
            fixture.Link();
            Func<int> sent = () => fixture.Received("events.txt").Length;
            int before = sent();
            for (int i = 0; i < 50 && sent() == before; i++)
                AppState.WriteEvent("flush " + i, 1);

            before = sent();
            for (int i = 1; i < 50; i++)
            {
                AppState.WriteEvent("event " + i, 1);
                System.Threading.Thread.Sleep(1);
            }
            // After a flush, 49 new events are not yet enough to send another batch.
            Assert.Equal(before, sent());
            AppState.WriteEvent("event 50", 1);
            var batch = fixture.Received("events.txt").Skip(before).ToArray();
            Assert.Equal(50, batch.Length);
            Assert.Equal("LINK-KEY-1\tevent 50", batch.Last());

            var log = api.EventLog();
            // The log lists the 50 newest events, newest first: event 50 down to event 1.
            Assert.Equal(Enumerable.Range(1, 50).Reverse().Select(i => "event " + i), log.Select(e => e.Message));
        }

        [Fact]
        public void Errors_logged_by_ExceptionManager_reach_the_api()
        {
            ExceptionManager.Log(new InvalidOperationException("disk on fire"), "JobTest");
            Assert.Contains(fixture.Received("errors.txt"), e => e.Contains("\"Method\":\"JobTest\"") && e.Contains("\"Message\":\"disk on fire\""));
        }

        [Fact]
        public void Shutdown_unlinks_and_deletes_the_config_file()
        {
            // Links first so Shutdown has a key and a config file to remove.
            fixture.Link();
            api.Shutdown();
            Assert.False(api.IsLinked());
            Assert.Null(api.Config().ApiKey);
            Assert.False(File.Exists(FileHelper.ConfigFilePath));
        }
    }

    /// <summary>The rules the jobs rest on: refused keys, files that can't be archived and unusable links.</summary>
    [Collection("connector")]
    public class RuleTests
    {
        readonly ConnectorFixture fixture;

        public RuleTests(ConnectorFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public async Task An_unknown_access_key_gets_no_links_and_uploads_nothing()
        {
            int mark = EventMark();
            Assert.Empty(await AppState.WebAppService.GetLinks("NO-SUCH-KEY"));
            Assert.False(AppState.WebAppService.SendData(1, new[] { "stolen" }.ToList(), "NO-SUCH-KEY"));
            string refused = Directory.CreateDirectory(Path.Combine(fixture.Root, "refused")).FullName;
            File.WriteAllLines(Path.Combine(refused, "kept.csv"), new[] { "stolen" });
            // Uses link 1's id with a wrong key, so any upload that got through would appear in
            // link-1.txt, which is checked below.
            var worker = new FileMonitorWorker(new IntegrationLink { Id = 1, SiteId = 1, ApiPath = refused, Attr2 = "*.csv", Attr4 = "3600", ApiKey = "NO-SUCH-KEY" });
            worker.Start();
            worker.Stop();
            // A refused upload must leave the file where it was instead of archiving it.
            Assert.True(File.Exists(Path.Combine(refused, "kept.csv")));
            Assert.DoesNotContain("stolen", fixture.Received("link-1.txt"));
            var events = EventsSince(mark);
            Assert.Contains(events, e => e.StartsWith("GetLinks: ") && e.Contains("Unknown access key"));
            Assert.Contains(events, e => e.StartsWith("SendData: ") && e.Contains("Unknown link or access key"));
        }

        [Fact]
        public void A_file_that_cannot_be_moved_to_Processed_is_uploaded_once()
        {
            string blocked = Directory.CreateDirectory(Path.Combine(fixture.Root, "blocked")).FullName;
            // A plain file named Processed takes the place of the folder the worker would archive
            // into.
            File.WriteAllText(Path.Combine(blocked, "Processed"), "a file where the Processed folder goes");
            File.WriteAllLines(Path.Combine(blocked, "once.csv"), new[] { "id,value", "3,once" });
            var worker = new FileMonitorWorker(new IntegrationLink { Id = 3, SiteId = 2, ApiPath = blocked, Attr2 = "*.csv", Attr4 = "1", ApiKey = "LINK-KEY-3" });
            worker.Start();
            // Lets the worker run for 2.5 seconds; the expected output holds the two lines only
            // once, so a file that could not be archived is not sent again.
            System.Threading.Thread.Sleep(2500);
            worker.Stop();
            Assert.Equal(new[] { "id,value", "3,once" }, fixture.Received("link-3.txt"));
        }

        [Fact]
        public void A_link_with_an_empty_folder_or_filter_is_reported_invalid()
        {
            int mark = EventMark();
            // One link with an empty folder and one with a filter of only a space; each expected
            // message quotes the value exactly as given.
            foreach (var link in new[] { new IntegrationLink { ApiPath = "", Attr2 = "*.csv" }, new IntegrationLink { ApiPath = fixture.Inbox38, Attr2 = " " } })
            {
                var worker = new FileMonitorWorker(link);
                worker.Start();
                worker.Stop();
            }
            var events = EventsSince(mark);
            Assert.Contains("Folder \"\" is invalid, please update it on and click \"Restart Service\"", events);
            Assert.Contains("File Filter \" \" is invalid, please update it on and click \"Restart Service\"", events);
        }
    }
}
