using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>
    /// Obnova vybraných souborů a stav, který během ní sdílí exekutory a rozhraní.
    /// </summary>
    public static class RestoreWorker
    {
        public static long currentBytes;
        public static long totalBytes;
        public static int Backup_Current;
        public static int Backup_Count;
        public static volatile bool FTPWaitNewAuth;
        public static volatile bool FTPNewAuth_status;
        public static string NewLogin = string.Empty;
        public static string NewPassword = string.Empty;

        /// <summary>
        /// Obnoví soubory podle ID po zálohách, od nejstarší, každou z nastavení uloženého
        /// se zálohou. Prázdná cílová složka znamená původní složku každého souboru. Odpovědi
        /// uživatele (vše, zrušit) platí pro celý požadavek.
        /// </summary>
        public static void Restore(List<long> fileIDs, string targetFolder, bool overWrite)
        {
            ExecutorBase.ResetUnzipStatus();
            List<DB_Files.FileInfo> files = fileIDs.Select(DB_Files.GetFileInfo).Where(f => f != null).ToList();
            currentBytes = 0;
            totalBytes = files.Sum(f => f.FileSize);

            var backups = files.GroupBy(f => f.BackUPFileID).OrderBy(g => g.Key).ToList();
            Backup_Count = backups.Count;
            Backup_Current = 0;
            foreach (var backup in backups)
            {
                Backup_Current++;
                DB_BackUpFiles.BackUpInfo info = DB_BackUpFiles.GetBackUP_ByID(backup.Key);
                if (info == null)
                    continue;

                TaskWork work = TaskWork.CreateInstance(Task.Deserialize(info.BackUpFileSettings), info.TaskID);
                work.SettingsRestore = new TaskRestore { ZipFileName = info.BackUpFileName, OverWrite = overWrite };
                foreach (DB_Files.FileInfo file in backup)
                {
                    work.SettingsRestore.FilesToUnzip.Add(file, string.IsNullOrEmpty(targetFolder) ? Path.GetDirectoryName(file.FileName) : targetFolder);
                }
                Worker.CurrentTask = work;
                ExecutorBase.GetExecutor(work).Restore();
            }
        }
    }
}
