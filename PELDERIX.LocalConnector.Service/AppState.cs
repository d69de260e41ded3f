/*
 * Holds process-wide connector state: the loaded AppConfig, a lazily created shared AppService,
 * the integration links and an in-memory event log. Init reads the JSON config file when it exists
 * and falls back to an empty AppConfig. It then drops the old AppService so the next access
 * rebuilds it with the loaded proxy settings, and fetches the links only when an ApiKey is stored.
 * WriteEvent is the common reporting path: it prints the message, queues it, forwards it through
 * SendEventLog and raises EventLogsChanged with a snapshot of every queued event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Service.Utils;

namespace PELDERIX.LocalConnector.Service
{

    public static class AppState
    {
        static AppService _appService;
        public static List<IntegrationLink> IntegrationLinks { get; set; }

        public static void Init()
        {
            try
            {
                if (File.Exists(FileHelper.ConfigFilePath))
                {
                    AppState.WriteEvent("Init: Config File found. Loading...");
                    _config = Newtonsoft.Json.JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(FileHelper.ConfigFilePath));
                    if (_config == null)
                        AppState.WriteEvent("Init: Config File loading failed");
                }

                if (_config == null)
                    _config = new AppConfig();

                // Cleared after the config is loaded, so WebAppService builds its client from the
                // new proxy settings.
                _appService = null;
                
                if (IsLinked)
                {
                    AppState.WriteEvent("Init: Is Already Linked. Loading Links..");
                    // Blocks until the links arrive; on failure GetLinks returns an empty list,
                    // not null.
                    IntegrationLinks = WebAppService.GetLinks(null).Result;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("========ERROR==========");
                Console.WriteLine(ex.Message);

                AppState.WriteEvent("Proxy Init failed");
                AppState.WriteEvent(ex.Message);
            }
        }

        #region App Config
        static AppConfig _config = null; 
        /// <summary>
        /// The getter never returns null: a missing config is replaced by a new empty AppConfig on
        /// first read.
        /// </summary>
        public static AppConfig Config
        {
            get
            {
                if (_config == null)
                    _config = new AppConfig();

                return _config;
            }
            set { _config = value; }
        }

        public static void  ConfigSave()
        {
            File.WriteAllText(FileHelper.ConfigFilePath, Newtonsoft.Json.JsonConvert.SerializeObject(_config, Newtonsoft.Json.Formatting.Indented));
        }

        /// <summary>
        /// Linked means a config is loaded and it holds a non-empty ApiKey, which ValidateUser
        /// stores.
        /// </summary>
        public static bool IsLinked
        {
            get
            {
                if (_config != null && !String.IsNullOrEmpty(_config.ApiKey))
                    return true;
                else
                    return false;
            }
        }
        #endregion

        #region Api Service
        public static AppService WebAppService
        {
            get
            {
                if (_appService == null)
                    _appService = new AppService();

                return _appService;
            }
        }
        #endregion

        #region EventLogs
        /// <summary>
        /// Every written event is added here, and the whole queue is passed to handlers on each
        /// write.
        /// </summary>
        public static ConcurrentQueue<EventMessage> cq = new ConcurrentQueue<EventMessage>();
        public delegate void EventLogsHandler(List<EventMessage> list);

        public static event EventLogsHandler EventLogsChanged;

        /// <summary>
        /// With a siteId, the message goes out under that site's link key, or the stored key if no
        /// link matches. Without one, it is sent once per link, so two links buffer it twice; with
        /// no links, the stored key is used.
        /// </summary>
        public static void WriteEvent(string message, int? siteId = null)
        {
            Console.WriteLine("{0}: {1}", DateTime.Now.ToShortTimeString(), message);
            cq.Enqueue(new EventMessage { EventDT = DateTime.Now, Message = message });

            if (siteId != null)
            {
                var link = IntegrationLinks?.FirstOrDefault(a => a.SiteId == siteId);
                WebAppService.SendEventLog(message, link?.ApiKey);
            }
            else if (IntegrationLinks != null && IntegrationLinks.Any()) //send evt log for all sites
            {
                foreach (var link in IntegrationLinks)
                {
                    WebAppService.SendEventLog(message, link.ApiKey);
                }
            }
            else
            {
                WebAppService.SendEventLog(message, null);
            }
            
            
            // Handlers get a new list copied from the queue, so changing it does not touch the
            // queue.
            EventLogsChanging(cq.ToList());
        }

        private static void EventLogsChanging(List<EventMessage> list)
        {
            if (EventLogsChanged != null)
                EventLogsChanged.Invoke(list);
        }
        #endregion

        /// <summary>
        /// Clears the in-memory config (the getter then starts a fresh empty one) and deletes the
        /// file; a failed delete is ignored.
        /// </summary>
        public static void ResetProfile()
        {
            Config = null;
            try
            {
                File.Delete(FileHelper.ConfigFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Writes the current time to the restart-marker file; ClearFileToRestartMonitors deletes
        /// it and ignores any error.
        /// </summary>
        public static void SetFileToRestartMonitors()
        {
            File.WriteAllText(FileHelper.RestartMonitorsFilePath, DateTime.Now.ToLongTimeString());
        }
        public static void ClearFileToRestartMonitors()
        {
            try
            {
                File.Delete(FileHelper.RestartMonitorsFilePath);
            }
            catch { }
        }
    }

    
}
