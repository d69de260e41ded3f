/*
 * Watches one link's folder for files matching its filter, uploads each file's lines through
 * AppState.WebAppService.SendData, and moves uploaded files into a Processed subfolder. Files
 * reach ProcessFile in three ways: the first sweep in Start, FileSystemWatcher Created events, and
 * a timer sweep every Attr4 seconds (60 by default). ProcessFile uses TryEnter on thisLock, so a
 * call made while another file is being processed is skipped rather than queued, and the next
 * sweep picks that file up. A file that uploaded but could not be moved is kept in
 * _uploadedNotArchived, so the next pass only retries the move.
 */
using PELDERIX.LocalConnector.Models;
using PELDERIX.LocalConnector.Models.Utils;
using PELDERIX.LocalConnector.Service;
using PELDERIX.LocalConnector.Service.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Timers;

namespace PELDERIX.LocalConnector.WindowsService.Workers
{
    public class FileMonitorWorker : IWorker
    {
        /// <summary>
        /// In this class ApiPath is the watched folder and Attr2 the file filter. Attr4 is the
        /// sweep interval in seconds. Id and ApiKey go with each upload.
        /// </summary>
        IntegrationLink _link;
        FileSystemWatcher _watcher;

        Dictionary<string, string> _monitoredFolders = new Dictionary<string, string>();
        /// <summary>
        /// Makes timer sweeps run one after another, so an Elapsed event that fires during a long
        /// sweep waits for it.
        /// </summary>
        private readonly object sweepLock = new object();

        System.Timers.Timer _loopFileMonitor;

        public FileMonitorWorker(IntegrationLink link)
        {
            _link = link;
        }
        public void Start()
        {
            try
            {
                AppState.WriteEvent("Starting : Link - monitoring..'" + _link.ApiPath + "' (" + _link.Attr2 + ")", _link.SiteId);
                // The first sweep and the watcher need both a folder and a filter. If either is
                // blank, only warnings are written, yet the timer below still starts, and its
                // sweeps just report the invalid setting.
                if (!string.IsNullOrWhiteSpace(_link.ApiPath)&&!string.IsNullOrWhiteSpace(_link.Attr2))
                {
                    // Sweeping before the watcher is enabled processes files that were already in
                    // the folder when the worker started.
                    SweepDirectory(_link.ApiPath, _link.Attr2);

                    _watcher = new FileSystemWatcher(_link.ApiPath, _link.Attr2);
                    _watcher.Created += _watcher_Created;
                    _watcher.IncludeSubdirectories = false;
                    _watcher.EnableRaisingEvents = true;
                }

                if (string.IsNullOrWhiteSpace(_link.ApiPath))
                {
                    AppState.WriteEvent("Folder \"" + _link.ApiPath + "\" is invalid, please update it on and click \"Restart Service\"", _link.SiteId);
                }

                if (string.IsNullOrWhiteSpace(_link.Attr2))
                {
                    AppState.WriteEvent("File Filter \"" + _link.Attr2 + "\" is invalid, please update it on and click \"Restart Service\"", _link.SiteId);
                }


                int frequencyInSecs = 60;
                // TryParse leaves 0 on failure, so 60 is set again. For example, "30" gives a
                // 30000 ms interval, and "abc" or blank gives 60000 ms.
                if (!int.TryParse(_link.Attr4, out frequencyInSecs))
                {
                    frequencyInSecs = 60;
                }

                AppState.WriteEvent(string.Format("Sweep frequency - {0} secs", frequencyInSecs), _link.SiteId);
                _loopFileMonitor = new System.Timers.Timer(1000 * frequencyInSecs);
                _loopFileMonitor.Elapsed += _loopFileMonitor_Elapsed;
                _loopFileMonitor.Enabled = true;
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
        }

        private void _loopFileMonitor_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (sweepLock)
            {
                SweepDirectory(_link.ApiPath, _link.Attr2);
            }
        }

        private void _watcher_Created(object sender, FileSystemEventArgs e)
        {
            AppState.WriteEvent("New file detected : " + e.FullPath, _link.SiteId);
            // Waits half a second so the writer has a head start; a file that is still locked
            // after that is handled by the retry loop.
            Thread.Sleep(500);

            ProcessFile(e.FullPath, ((FileSystemWatcher)sender).Path, ((FileSystemWatcher)sender).Filter);
        }

        private void SweepDirectory(string folder, string filter)
        {
            try
            {
                AppState.WriteEvent("Sweeping..'" + folder + "' (" + filter + ")", _link.SiteId);
                if (string.IsNullOrWhiteSpace(folder))
                {
                    AppState.WriteEvent("Folder \"" + folder + "\" is invalid, please update it on and click \"Restart Service\"", _link.SiteId);
                    return;
                }


                // Checks _link.Attr2 rather than the filter argument; every call in this class
                // passes Attr2, so the two are the same.
                if (string.IsNullOrWhiteSpace(_link.Attr2))
                {
                    AppState.WriteEvent("File Filter is invalid, please update it on and click \"Restart Service\"", _link.SiteId);
                    return;
                }


                DirectoryInfo d = new DirectoryInfo(folder);
                // Only the top folder is searched, so files already moved into Processed are never
                // swept again.
                FileInfo[] Files = d.GetFiles(filter, SearchOption.TopDirectoryOnly);
                foreach (FileInfo file in Files)
                {
                    ProcessFile(file.FullName, folder, filter);
                }
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
                AppState.WriteEvent("Sweep error..'" + folder + "' (" + filter + "): " + Common.GetInnerMostException(ex), _link.SiteId);
            }

            AppState.WriteEvent("Sweep ended..'" + folder + "' (" + filter + ")", _link.SiteId);
        }

        readonly object thisLock = new object();
        HashSet<string> _uploadedNotArchived = new HashSet<string>();
        private void ProcessFile(string path, string directory, string filter)
        {
            // Returns at once if any file is already being processed; the skipped file stays in
            // the folder for a later sweep.
            if (!Monitor.TryEnter(thisLock)) return;

            try
            {
                AppState.WriteEvent("Processing file : " + path, _link.SiteId);
                // A path found here was uploaded earlier but could not be moved, so only the move
                // is retried and no second upload is sent.
                if (_uploadedNotArchived.Remove(path))
                {
                    ArchiveFile(path);
                    return;
                }

                List<string> rows = new List<string>();
                StreamReader sr = null;

                int retry = 0;
                // Each pass reads the whole file again, so a retry never sends lines left over
                // from an earlier partial read.
                while (true)
                {
                    try
                    {
                        // read file
                        rows.Clear();
                        sr = new StreamReader(path);
                        while (!sr.EndOfStream)
                        {
                            rows.Add(sr.ReadLine());
                        }
                        sr.Close();


                        // If SendData returns false, the loop ends without moving the file. It
                        // stays in place and is uploaded again on a later sweep.
                        if (!AppState.WebAppService.SendData(_link.Id, rows, _link.ApiKey))
                            break;
                        AppState.WriteEvent($"Uploaded file : {path} ({rows.Count} lines) {_link.ApiPath}", _link.SiteId);

                        ArchiveFile(path);
                        break;

                    }
                    catch (Exception ex)
                    {
                        // A missing file has already been moved by an earlier pass; returning
                        // still runs the outer finally, which releases the lock.
                        if (ex.Message.Contains("Could not find file"))
                        {
                            AppState.WriteEvent("File has been processed. - " + PELDERIX.LocalConnector.Models.Utils.Common.GetInnerMostException(ex), _link.SiteId);

                            return;
                        }

                        // Each failed pass adds one to retry. Passes with retry 1 to 10 wait 2
                        // seconds and try again, about 20 seconds of waiting in total. At retry 11
                        // the error is logged and the file is left for a later sweep.
                        retry++;
                        if (ex.Message.Contains("because it is being used by another process.") && retry <= 10)
                        {
                            try
                            {
                                AppState.WriteEvent("File not ready. " + path + ". Waiting for retry " + retry.ToString(), _link.SiteId);
                            }
                            catch { }
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            if (retry <= 10)
                            {
                                AppState.WriteEvent("Waiting for retry " + retry.ToString() + " - " + PELDERIX.LocalConnector.Models.Utils.Common.GetInnerMostException(ex), _link.SiteId);

                                Thread.Sleep(2000);
                            }
                            else
                            {
                                AppState.WriteEvent(ex.Message, _link.SiteId);
                                break;
                            }
                        }
                    }
                    finally
                    {
                        // Closes the reader on every path, including exceptions thrown while
                        // reading; closing an already closed StreamReader does nothing.
                        if (sr != null)
                        {
                            sr.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppState.WriteEvent("Failed - " + PELDERIX.LocalConnector.Models.Utils.Common.GetInnerMostException(ex), _link.SiteId);
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
            finally
            {
                // Reached only after TryEnter succeeded, because the early return comes before the
                // try.
                Monitor.Exit(thisLock);
            }
        }

        private void ArchiveFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                // Processed is created inside the file's own folder, which the top-level-only
                // sweep does not search.
                DirectoryInfo pdir = new DirectoryInfo(info.DirectoryName + "\\Processed");

                if (!pdir.Exists)
                {
                    pdir.Create();
                }

                var tick = DateTime.UtcNow.Ticks;
                // The UTC tick count prefixes the name, so repeated uploads of the same name do
                // not collide: tick 1234 and data.csv give Processed\1234-data.csv.
                var archPath = pdir.FullName + "\\" + tick.ToString() + "-" + info.Name;
                File.Move(path, archPath);
                AppState.WriteEvent("Archived file : " + archPath, _link.SiteId);
            }
            catch (Exception ex)
            {
                // Remembering the path makes the next ProcessFile call on it retry only the move.
                _uploadedNotArchived.Add(path);
                AppState.WriteEvent("Failed to archive file - " + PELDERIX.LocalConnector.Models.Utils.Common.GetInnerMostException(ex), _link.SiteId);
            }
        }
        /// <summary>
        /// Disposes the watcher and the timer, but does not wait for a sweep or upload that is
        /// already running.
        /// </summary>
        public void Stop()
        {
            try
            {
                AppState.WriteEvent("Stopping : Link - monitoring..'" + _link.ApiPath + "' (" + _link.Attr2 + ")", _link.SiteId);

                if (_watcher != null)
                {
                    _watcher.Dispose();
                }
                if (_loopFileMonitor != null)
                {
                    _loopFileMonitor.Dispose();
                }
                AppState.WriteEvent("Stopped : Link - monitoring..'" + _link.ApiPath + "' (" + _link.Attr2 + ")", _link.SiteId);
            }
            catch (Exception ex)
            {
                ExceptionManager.Log(ex, MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
