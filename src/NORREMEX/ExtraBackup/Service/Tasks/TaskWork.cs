using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>
    /// Jeden běh úlohy: její nastavení, soubory k záloze a pro obnovu co a kam rozbalit.
    /// </summary>
    public class TaskWork
    {
        private List<FileData> files;

        public Task Settings { get; private set; }
        public long TaskID { get; private set; }
        public string BackUpFileName { get; set; }
        public TaskRestore SettingsRestore { get; set; }

        /// <summary>Soubory ze zdrojů úlohy; seznam se sestaví až při prvním čtení.</summary>
        public List<FileData> Files
        {
            get
            {
                if (files == null)
                {
                    files = Settings.GetFiles().Select(name => new FileInfo(name)).Select(fi => new FileData
                    {
                        Name = fi.FullName,
                        FileSize = fi.Length,
                        LastWriteTime = fi.LastWriteTime
                    }).ToList();
                }
                return files;
            }
            set { files = value; }
        }

        public static TaskWork CreateInstance(Task task, long taskID)
        {
            return new TaskWork { Settings = task, TaskID = taskID };
        }
    }

    public class TaskRestore
    {
        public string ZipFileName { get; set; }
        /// <summary>Soubor zálohy a složka, do které se obnoví.</summary>
        public Dictionary<DB_Files.FileInfo, string> FilesToUnzip { get; } = new Dictionary<DB_Files.FileInfo, string>();
        public bool OverWrite { get; set; }
    }
}
