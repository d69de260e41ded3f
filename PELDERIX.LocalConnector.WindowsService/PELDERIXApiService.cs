/*
 * Serves the pipe operations that clients call, and each one reads or changes the shared AppState.
 * Calls to the web app go through AppState.WebAppService. Every operation except Connect and
 * RestartMonitors catches exceptions, logs them, and returns a fallback instead: null, false, an
 * empty list or a fixed message. Callers therefore see failure only as that fallback value.
 * RestartMonitors does no restart itself; it only calls AppState.SetFileToRestartMonitors and
 * leaves the reload to LinkService's restart-file watcher.
 */
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Models.Interfaces;
using PELDERIX.LocalConnector.Service.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace PELDERIX.LocalConnector.WindowsService
{
    public class PELDERIXApiService : IGSSApiService
    {
        /// <summary>
        /// Returns at most the 50 newest events, newest first by EventDT. If the queue holds fewer,
        /// all of them are returned. On error the result is an empty list, not null.
        /// </summary>
        public List<EventMessage> EventLog()
        {
            try
            {
                return Service.AppState.cq.OrderByDescending(p=> p.EventDT).Take(50).ToList();
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return new List<EventMessage>();
        }

        /// <summary>
        /// A null result means the validation call threw; the exception is only logged here.
        /// </summary>
        public async Task<AuthResponse> Authenticate(string username, string password)
        {
            try
            {
                return await Service.AppState.WebAppService.ValidateUser(username, password);
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return null;
        }

        public async Task<List<UserSite>> Sites()
        {
            try
            {
                return await Service.AppState.WebAppService.Sites();
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return null;
        }

        /// <summary>
        /// Returns true without touching any state, so a successful call proves only that the pipe
        /// answered.
        /// </summary>
        public bool Connect()
        {
            return true;
        }

        public bool IsLinked()
        {
            try
            {
                return Service.AppState.IsLinked;
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return false;
        }

        public AppConfig Config()
        {
            try
            {
                return Service.AppState.Config;
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return null;
        }

        /// <summary>
        /// Hands back AppState.IntegrationLinks as it stands. Callers get null either when it
        /// throws or when the list itself is null.
        /// </summary>
        public List<IntegrationLink> Links()
        {
            try
            {
                return Service.AppState.IntegrationLinks;
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return null;

        }

        /// <summary>
        /// Calls AppState.ResetProfile only; nothing here stops the Windows service or its workers.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                Service.AppState.ResetProfile();
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        public async Task<string> TestConnection(bool proxyNone, bool hasProxyAutoDetect, bool hasProxyManual, string server, string port, string username, string password, string domain)
        {
            try
            {
                return await Service.AppState.WebAppService.TestConnection(proxyNone, hasProxyAutoDetect, hasProxyManual, server, port, username, password, domain);
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            // This fixed text replaces the result when the test throws, so callers get a message
            // either way.
            return "Failed to test connection";
        }

        public bool SaveProxySettings(bool proxyNone, bool hasProxyAutoDetect, bool hasProxyManual, string server, string port, string username, string password, string domain)
        {
            try
            {
                // All proxy fields are set on the shared config before ConfigSave runs. If any
                // assignment throws, nothing is saved, the connection settings stay as they were
                // and the result is false.
                Service.AppState.Config.ProxyNone = proxyNone;
                Service.AppState.Config.ProxyAutoDetect = hasProxyAutoDetect;
                Service.AppState.Config.ProxyManual = hasProxyManual;
                Service.AppState.Config.ProxyServer = server;
                Service.AppState.Config.ProxyPort = port;
                Service.AppState.Config.ProxyUsername = username;
                Service.AppState.Config.ProxyPassword = password;
                Service.AppState.Config.ProxyDomain = domain;
                Service.AppState.ConfigSave();

                // Runs after the save so the web app client reloads its connection settings from
                // the updated config.
                Service.AppState.WebAppService.InitConnectionSettings();

                return true;
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            return false;
        }

        /// <summary>
        /// Always returns true; whether the restart actually happens depends on LinkService's
        /// watcher picking up the file.
        /// </summary>
        public bool RestartMonitors()
        {
            Service.AppState.SetFileToRestartMonitors();
            return true;
        }
    }
}
