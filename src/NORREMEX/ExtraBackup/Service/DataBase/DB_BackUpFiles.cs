using System;
using System.Collections.Generic;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters;

namespace NORREMEX.ExtraBackup.Service.DataBase
{
    /// <summary>
    /// Statická třída obsahující metody pro komunikaci s databází a BackUp soubory
    /// </summary>
    internal static class DB_BackUpFiles
    {
        /// <summary>
        /// Vrací List obsahující id dostupných BackUp souborů, které mají ID úlohy stejné
        /// jako, které je zadáno v parametru TaskID
        /// </summary>
        public static List<long> Get_Available_Task_Backups(long TaskID)
        {
            List<long> IDs = new List<long>();

            using (BackUpFilesTableAdapter AP = new BackUpFilesTableAdapter(true))
            {
                FilesDataBaseDataSet.BackUpFilesDataTable DT = new FilesDataBaseDataSet.BackUpFilesDataTable();
                AP.FillByTaskID(DT, TaskID);

                foreach (FilesDataBaseDataSet.BackUpFilesRow Row in DT.Rows)
                {
                    // Backups flagged as deleted are skipped, so the list holds only live backups
                    // of the task, and is empty when there are none.
                    if (!Row.IsDeleted)
                    {
                        IDs.Add(Row.ID);
                    }
                }
            }

            return IDs;
        }

        /// <summary>
        /// Vloží do databáze nový BackUp soubor
        /// </summary>
        public static long Insert(string BackUpFileName, long TaskID, string Settings)
        {
            using (BackUpFilesTableAdapter AP = new BackUpFilesTableAdapter(true))
            {

                string Settings_1 = String.Empty;
                string Settings_2 = String.Empty;

                // Settings longer than 3000 characters are split across two columns: 3500
                // characters store 3000 in Settings and 500 in Settings2. Shorter text leaves
                // Settings2 empty.
                if (Settings.Length > 3000)
                {
                    Settings_1 = Settings.Substring(0, 3000);
                    Settings_2 = Settings.Substring(3000);
                }
                else
                {
                    Settings_1 = Settings;
                }

                AP.Insert(BackUpFileName, TaskID, Settings_1, DateTime.Now, Settings_2, false);
                // The new row's ID is read back on the same adapter right after the insert, so the
                // two calls must stay together and in this order.
                long returnID = AP.InsertedID().Value;

                return returnID;
            }
        }

        /// <summary>
        /// Třída použita jako vracecí struktura pro DB_BackUpFiles.GetBackUP_ByID
        /// </summary>
        public class BackUpInfo
        {
            public long BackUpFileID { get; set; }
            public string BackUpFileName { get; set; }
            public string BackUpFileSettings { get; set; }
            public long TaskID { get; set; }
        }

        /// <summary>
        /// Vrací informace o BackUp souboru.
        /// Pokud vstupní parametr nemá požadavek v databázi vrací null
        /// </summary>
        public static BackUpInfo GetBackUP_ByID(long BackUPFileID)
        {
            try
            {
                using (BackUpFilesTableAdapter AP = new BackUpFilesTableAdapter(true))
                {
                    FilesDataBaseDataSet.BackUpFilesDataTable DT;

                    DT = AP.GetDataByID(BackUPFileID);

                    if (DT.Count == 0) return null;
                    
                    FilesDataBaseDataSet.BackUpFilesRow Row = DT[0];

                    // The two settings columns are joined back in the order Insert split them,
                    // giving the full settings text.
                    return new BackUpInfo() { BackUpFileID = Row.ID, BackUpFileName = Row.Name, 
                        BackUpFileSettings = Row.Settings + Row.Settings2, TaskID = Row.TaskID};
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
