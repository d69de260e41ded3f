/*
 * Resolves where the connector keeps its files: the DataFolder appSetting when set, otherwise a
 * fixed folder under CommonApplicationData. The folder is created on first access. The config and
 * restart-marker paths are rebuilt from that folder every time they are read.
 */
using System;
using System.Configuration;
using System.IO;

namespace PELDERIX.LocalConnector.Service.Utils
{
    public class FileHelper
    {

        public static string DataFolder
        {
            get
            {
                var folderName = "RenraVikLocalConnector";
                DirectoryInfo targetDir = null;
                // Each read checks the setting again and creates the directory if needed, so
                // callers never get a path to a missing folder.
                if (ConfigurationManager.AppSettings["DataFolder"] != null)
                {
                    targetDir = new DirectoryInfo(ConfigurationManager.AppSettings["DataFolder"]);
                }
                else
                {
                    targetDir = new DirectoryInfo(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + folderName);
                }

                if (!targetDir.Exists)
                    targetDir.Create();

                return targetDir.FullName;
            }
        }

        public static string ConfigFilePath
        {
            // Holds the indented JSON that AppState.ConfigSave writes and Init reads back.
            get { return DataFolder + "\\appconfig.txt"; }
        }

        public static string RestartMonitorsFilename
        {
            get { return "restartmonitors.txt"; }
        }

        public static string RestartMonitorsFilePath
        {
            get { return DataFolder + "\\" + RestartMonitorsFilename; }
        }
    }
}
