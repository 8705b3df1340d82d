using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using CommonLibrary;

namespace NORREMEX.ExtraBackup.Common
{
    /// <summary>
    /// Maska souborů úlohy, např. *.txt (? je jeden znak, * libovolně znaků).
    /// </summary>
    public class Filter
    {
        public string Mask { get; set; } = "*";

        public bool IsMatch(string fileName)
        {
            string pattern = "^" + Regex.Escape(Mask).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(Path.GetFileName(fileName), pattern, RegexOptions.IgnoreCase);
        }
    }

    /// <summary>
    /// Úloha zálohy, uložená jako Tasks\&lt;ID&gt;.xml v datové složce aplikace.
    /// </summary>
    public class Task : SettingsBase
    {
        public enum DestinationVariant { HardDrive, FTP, RemovableMedia }

        public long ID { get; set; }
        /// <summary>Jedna zdrojová cesta (soubor nebo složka) na řádek.</summary>
        public string TaskSourceList { get; set; } = "";
        public List<Filter> Filters { get; set; } = new List<Filter>();
        public string TaskCompressPassword { get; set; } = "";
        public bool CheckBackup { get; set; }
        public bool CheckFileSystemWatcher { get; set; }
        /// <summary>Sekundy od změny ve zdrojích do spuštění úlohy.</summary>
        public int TimeWorkFileSystemWatcher { get; set; } = 30;

        public DestinationVariant Task_destination { get; set; }
        public string Task_destinationLocalPath { get; set; } = "";
        /// <summary>Účet Windows pro přístup k cíli; prázdný znamená účet služby.</summary>
        public string Task_destinationUserName { get; set; } = "";
        public string Task_destinationUserDomain { get; set; } = "";
        public string Task_destinationUserPassword { get; set; } = "";
        public string Task_destinationFTPAddr { get; set; } = "";
        public int Task_destinationFTPPort { get; set; } = 21;
        public string Task_destinationFTPLogin { get; set; } = "";
        public string Task_destinationFTPPass { get; set; } = "";
        public string Task_destinationFTPPath { get; set; } = "";
        public bool Task_destinationFTPPassive { get; set; } = true;
        /// <summary>Sekundy.</summary>
        public int Task_destinationFTPAdvProxiTimeout { get; set; } = 30;
        public int Task_destinationFTPAdvProxiNumberConnect { get; set; } = 3;
        /// <summary>Sekundy mezi pokusy o spojení.</summary>
        public int Task_destinationFTPAdvProxiPause { get; set; } = 5;

        /// <summary>Prázdná hodnota odpovídá libovolnému disku.</summary>
        public string DR_VolumeLetter { get; set; } = "";
        public string DR_VolumeLabel { get; set; } = "";
        public string DR_VolumeSN { get; set; } = "";

        public DateTime LastRunDate { get; set; }
        public long SourceSize { get; set; }
        public long BackUpSize { get; set; }

        public static string TasksPath
        {
            get { return Path.Combine(Util.GetApplicationDataPath(), "Tasks"); }
        }

        protected override string FileName
        {
            get { return Path.Combine(TasksPath, ID + ".xml"); }
        }

        /// <summary>
        /// Naplní úlohu z jejího souboru; false, pokud soubor úlohy neexistuje.
        /// </summary>
        public bool Load(long ID)
        {
            this.ID = ID;
            if (!File.Exists(FileName))
                return false;
            Load();
            this.ID = ID;
            return true;
        }

        public static Task Deserialize(string settings)
        {
            using (StringReader reader = new StringReader(settings))
            {
                return (Task)new XmlSerializer(typeof(Task)).Deserialize(reader);
            }
        }

        public void SetLastRunDate()
        {
            SaveValue(t => t.LastRunDate = DateTime.Now);
        }

        public void SetSourceSize(long size)
        {
            SaveValue(t => t.SourceSize = size);
        }

        public void SetBackUpSize(long size)
        {
            SaveValue(t => t.BackUpSize = size);
        }

        /// <summary>
        /// Nastaví hodnotu zde i v souboru úlohy. Do souboru se zapíše jen tato hodnota, takže
        /// změny nastavení v paměti během běhu úlohy se neukládají.
        /// </summary>
        private void SaveValue(Action<Task> set)
        {
            set(this);
            Task stored = new Task();
            if (stored.Load(ID))
            {
                set(stored);
                stored.Save();
            }
        }

        public List<string> GetSourcePaths()
        {
            return TaskSourceList.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s != "").ToList();
        }

        /// <summary>
        /// Soubory ze zdrojů (složky včetně podsložek), které odpovídají některé masce; bez masek
        /// všechny.
        /// </summary>
        public List<string> GetFiles()
        {
            List<string> files = new List<string>();
            foreach (string source in GetSourcePaths())
            {
                if (Directory.Exists(source))
                    files.AddRange(Directory.GetFiles(source, "*", SearchOption.AllDirectories));
                else if (File.Exists(source))
                    files.Add(source);
            }
            return files.Where(f => Filters.Count == 0 || Filters.Any(m => m.IsMatch(f))).Distinct().ToList();
        }
    }
}
