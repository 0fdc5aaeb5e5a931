using System;
using System.IO;

namespace IBuEngHost
{
    internal static class OnlineBackupConstants
    {
        /// <summary>
        /// The host's data folder: the common application data folder joined with the last two
        /// folder names of AlvovioBackup.kIDPSubPath, created when missing.
        /// </summary>
        public static string WorkingPath
        {
            get
            {
                string[] folders = AlvovioBackup.kIDPSubPath.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
                string workingPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), folders[folders.Length - 2], folders[folders.Length - 1]);
                Directory.CreateDirectory(workingPath);
                return workingPath;
            }
        }
    }
}
