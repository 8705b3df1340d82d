/*
 * Stores and reads back per-file records that tie a file name, size and last write time to a task
 * and a backup record, through FilesTableAdapter. InsertFiles writes the files of one backup,
 * while GetLastWriteTime and GetBackUpFiles read rows back but keep only those whose backup ID is
 * in an allowed set. GetBackUpFiles builds that set itself from the task's non-deleted BackUpFiles
 * rows. Write times are stored as DateTime ticks and turned back into dates with new
 * DateTime(ticks). GetLastWriteTime and GetFileInfo turn any exception into a null result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters;

namespace NORREMEX.ExtraBackup.Service.DataBase
{
    /// <summary>
    /// Statická třída obsahující metody pro komunikaci s databází a soubory
    /// </summary>
    public static class DB_Files
    {
        /// <summary>
        /// Vloží do Databáze soubory pro konkrétní BackUp
        /// </summary>
        public static void InsertFiles(List<FileData> Files, long TaskID, long BackUpFileID)
        {
            using (FilesTableAdapter AP = new FilesTableAdapter(true))
            {
                foreach (FileData file in Files)
                {
                    // The write time is stored as a tick count, which GetBackUpFiles and
                    // GetFileInfo convert back with new DateTime. Each file is a separate insert,
                    // so an empty list inserts nothing.
                    AP.Insert(file.Name, TaskID, BackUpFileID, file.FileSize, file.LastWriteTime.Ticks);
                }
            }
        }

        /// <summary>
        /// Vrací nejnovější čas zápisu souboru zaznamenaný v zadaných zálohách.
        /// Jako parametr nese list ID záloh, ve kterých se soubor hledá.
        /// </summary>
        public static Int64? GetLastWriteTime(string FileName,long TaskID, List<long> backupIDs)
        {
            // Any exception during the query or the scan gives null, the same result as finding no
            // matching row, so callers cannot tell the two apart.
            try
            {
                Int64? result = null;
                bool first=true;
                using (FilesTableAdapter AP = new FilesTableAdapter(true))
                {
                    // The query filters only by name and task. Rows are then narrowed to the given
                    // backups in memory with backupIDs.Contains, which scans the list once per
                    // row.
                    FilesDataBaseDataSet.FilesDataTable DT = AP.GetDataByFileName(FileName, TaskID);
                    foreach (FilesDataBaseDataSet.FilesRow Row in DT.Rows)
                    {
                        if (backupIDs.Contains(Row.BackUpFileID))
                        {
                            // The first allowed row sets the result unconditionally, and later
                            // rows replace it only if they are newer. Example: DateModify 500,
                            // 300, 800 gives 500, then still 500, then 800. With no allowed row
                            // the result stays null.
                            if (first)
                            {
                                result = Row.DateModify;
                                first = false;
                            }
                            else
                            {
                                if (result<Row.DateModify&&result.HasValue)
                                {
                                    result = Row.DateModify;
                                }
                            }
                        }
                    }
                }
                return result;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Vrací všechny soubory v databázi pro danou úlohu
        /// </summary>
        public static List<FileData> GetBackUpFiles(long TaskID)
        {
            List<FileData> data = new List<FileData>();

            /* Vezme IDcka BackUpů, ze kterých lze získat data */
            List<long> backupIDs = new List<long>(); ;
            // Maps each usable backup ID to its creation date, so every returned file is stamped
            // with the date of the backup that holds it.
            Dictionary<long, DateTime> backupDates = new Dictionary<long, DateTime>();
            using (BackUpFilesTableAdapter AP2 = new BackUpFilesTableAdapter(true))
            {
                FilesDataBaseDataSet.BackUpFilesDataTable DT2 = new FilesDataBaseDataSet.BackUpFilesDataTable();
                AP2.FillByTaskID(DT2, TaskID);

                foreach (FilesDataBaseDataSet.BackUpFilesRow Row2 in DT2.Rows)
                {
                    // Deleted backups are skipped, so files recorded only in them are left out of
                    // the result.
                    if (!Row2.IsDeleted)
                    {
                        backupDates.Add(Row2.ID, Row2.DateCreated);
                        backupIDs.Add(Row2.ID);
                    }
                }
            }

            using (FilesTableAdapter AP = new FilesTableAdapter(true))
            {
                FilesDataBaseDataSet.FilesDataTable DT = new FilesDataBaseDataSet.FilesDataTable();
                AP.FillByTask(DT, TaskID);

                foreach (FilesDataBaseDataSet.FilesRow Row in DT.Rows)
                {
                        // Passing this check also guarantees that the backupDates lookup below
                        // finds the key, because both collections are filled together.
                        if (backupIDs.Contains(Row.BackUpFileID))
                        {
                            FileData fl = new FileData();

                            fl.ID = Row.ID;
                            fl.Name = Row.FileName;
                            fl.LastWriteTime = new DateTime(Row.DateModify);
                            fl.BackupDate = backupDates[Row.BackUpFileID];
                            fl.FileSize = Row.FileSize;

                            data.Add(fl);
                        }
                }
            }

            return data;
        }

        /// <summary>
        /// Třída použita jako vracecí struktura pro DB_Files.GetFileInfo
        /// </summary>
        public class FileInfo
        {
            /// <summary>
            /// Because this nested class is named FileInfo, the unqualified name inside DB_Files
            /// means this class and not System.IO.FileInfo.
            /// </summary>
            public long FileID { get; set; }
            public string FileName { get; set; }
            public long FileSize { get; set; }
            public DateTime DateModify { get; set; }
            public long BackUPFileID { get; set; }
        }
        
        /// <summary>
        /// Vrací informace o souboru.
        /// Pokud vstupní parametr nemá požadavek v databázi vrací null
        /// </summary>
        public static FileInfo GetFileInfo(long FileID)
        {
            try
            {
                using (FilesTableAdapter AP = new FilesTableAdapter(true))
                {
                    FilesDataBaseDataSet.FilesDataTable DT;

                    DT = AP.GetDataByID(FileID);

                    // If several rows came back, only the first would be used.
                    if (DT.Count == 0) return null;

                    FilesDataBaseDataSet.FilesRow Row = DT[0];

                    return new FileInfo()
                    {
                        FileID = Row.ID, FileName = Row.FileName, FileSize = Row.FileSize, DateModify = new DateTime(Row.DateModify), BackUPFileID = Row.BackUpFileID
                    };
                }
            }
            catch
            {
                // Errors are reported as null, exactly like an unknown FileID.
                return null;
            }
        }
    }
}
