/*
 * Hosts the named-pipe WCF endpoint, starts one worker per supported integration link, and watches
 * the data folder for a restart file. Start runs three steps in order: open the pipe host, load
 * the config and start the workers, then arm the restart watcher. When the restart file is
 * created, every worker is stopped, the shared link list is emptied, the config is loaded again,
 * the workers are rebuilt and AppState.ClearFileToRestartMonitors is called. Stop tears down the
 * workers, the watcher and the pipe host, then flushes the exception log.
 */
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Service;
using PELDERIX.LocalConnector.Service.Utils;
using PELDERIX.LocalConnector.WindowsService.Workers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Topshelf;

namespace PELDERIX.LocalConnector.WindowsService
{
    public class LinkService
    {
        public ServiceHost serviceHost;
        PELDERIXApiService wcfService;
        FileSystemWatcher _watcher;

        /// <summary>
        /// CheckAndStartFromConfig appends to this list and then starts every entry in it, so
        /// StopAllMonitors must empty it before the config is loaded again.
        /// </summary>
        private List<IWorker> _workers = new List<IWorker>();

        public LinkService()
        {

        }

        /// <summary>
        /// The result goes back to Topshelf. StartWCFService and CheckAndStartFromConfig catch
        /// their own exceptions, so false mostly comes from a failure while setting up the restart
        /// watcher.
        /// </summary>
        public bool Start()
        {
            try
            {
                StartWCFService();

                CheckAndStartFromConfig();

                StartRestartMonitorsMonitor();

                return true;
            }
            catch (Exception ex)
            {
                AppState.WriteEvent(ex.Message);
                ExceptionManager.Log(ex,MethodBase.GetCurrentMethod().Name);
            }
            return false;
        }

        private void StartRestartMonitorsMonitor()
        {
            // The filter is the exact restart file name, and only Created events are handled, so
            // the file has to be gone before another restart request can fire.
            _watcher = new FileSystemWatcher(FileHelper.DataFolder, FileHelper.RestartMonitorsFilename);
            _watcher.Created += Restart_Created;
            _watcher.IncludeSubdirectories = false;
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on a watcher thread, so worker shutdown and reload happen outside the service's
        /// start and stop calls.
        /// </summary>
        private void Restart_Created(object sender, FileSystemEventArgs e)
        {
            StopAllMonitors();
            // The old links are dropped before the config is reinitialised, so links from the
            // previous load are not kept.
            AppState.IntegrationLinks = new List<IntegrationLink>();
            CheckAndStartFromConfig();
            AppState.ClearFileToRestartMonitors();
        }

        private void StartWCFService()
        {
            try
            {
                // Closing any existing host first stops two hosts competing for the same pipe
                // address when this method runs again.
                if (serviceHost != null)
                {
                    serviceHost.Close();
                }

                AppState.WriteEvent("Setting up net.pipe");
                serviceHost = new ServiceHost(typeof(PELDERIXApiService),
                        new Uri("net.pipe://localhost"));

                serviceHost.AddServiceEndpoint(typeof(Models.Interfaces.IGSSApiService),
                new NetNamedPipeBinding(), "PipePELDERIXApiService");

                // Opening waits at most 20 seconds. Any failure is logged and swallowed, so the
                // service keeps starting without the pipe.
                serviceHost.Open(new TimeSpan(0, 0, 20));

                AppState.WriteEvent("net.pipe open");
            }
            catch (Exception ex)
            {
                AppState.WriteEvent(ex.Message);
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
        public void CheckAndStartFromConfig()
        {
            try
            {
                AppState.WriteEvent("Initialising Config");
                // Init has to run before IsLinked and IntegrationLinks are read, because both come
                // from the state it sets up.
                AppState.Init();

                if (AppState.IsLinked)
                {
                    AppState.WriteEvent("Startup: Is Already Linked. Loading Links..");

                    if (AppState.IntegrationLinks != null && AppState.IntegrationLinks.Any())
                    {
                        foreach (var link in AppState.IntegrationLinks)
                        {
                            IWorker wk = null;
                            // Only the FileMonitor and Infusion sources get a FileMonitorWorker.
                            // Links with any other source are skipped and get no worker.
                            switch (link.Source)
                            {
                                case IntegrationLink.SourceEnum.LocalConnector_FileMonitor:
                                case IntegrationLink.SourceEnum.LocalConnector_Infusion:
                                    wk = new FileMonitorWorker(link);
                                    break;
                            }

                            if (wk != null)
                            {
                                _workers.Add(wk);
                            }
                        }

                        // Workers are started only after all of them have been created, so one
                        // link's start never runs before the later links are read.
                        foreach (var wk in _workers)
                        {
                            wk.Start();
                        }
                    }
                    else { AppState.WriteEvent("Startup: No links found.."); }
                }

            }
            catch (Exception ex)
            {
                AppState.WriteEvent(ex.Message);
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        public void StopAllMonitors()
        {
            try
            {
                foreach (var wk in _workers)
                {
                    wk.Stop();
                }
                // A new empty list replaces the old one, so the stopped workers are released and
                // the next config load starts from scratch.
                _workers = null;
                _workers = new List<IWorker>();
            }
            catch { }
        }

        public bool Stop()
        {
            // Workers stop before the watcher is disposed and the host is closed. Flushing the
            // exception log last keeps anything logged during shutdown.
            StopAllMonitors();
            if (_watcher != null)
            {
                _watcher.Dispose();
            }
            if (serviceHost != null)
            {
                serviceHost.Close();
                serviceHost = null;
            }

            PELDERIX.LocalConnector.Service.Utils.ExceptionManager.Flush();

            return true;
        }
    }
}
