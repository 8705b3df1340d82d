/*
 * Writes a task's backup archive straight into a local folder, restores by unzipping without any
 * transfer step, and checks recorded backup files with File.Exists. No connection or retries are
 * involved; the BackUpFiles rows for the task are the shared state, and missing files are marked
 * deleted there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NORREMEX.ExtraBackup.Common;
using static NORREMEX.ExtraBackup.Common.Translator;
using NORREMEX.ExtraBackup.Service.DataBase;
using FilesDataBaseDataSetTableAdapters = NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    public class Executor_HardDrive:ExecutorBase
    {
        public Executor_HardDrive(TaskWork task):base(task)
        {
        }

        /// <summary>
        /// Creates the destination folder if needed and builds the archive at its final path. A
        /// size of zero from PrepareZIP gives false.
        /// </summary>
        protected override bool BackUP_Implementation()
        {
            try
            {
                Console.WriteLine("Back UP on HARD");
                string backupFileName = GetBackupFileName();

                if (!Directory.Exists(Task.Settings.Task_destinationLocalPath))
                    Directory.CreateDirectory(Task.Settings.Task_destinationLocalPath);
                
                // Here Task.BackUpFileName holds the full local path, while the FTP executor
                // stores only the bare name.
                backupFileName = Task.Settings.Task_destinationLocalPath + Path.DirectorySeparatorChar + backupFileName;
                Task.BackUpFileName = backupFileName;

                long zipSize = PrepareZIP(backupFileName);

                if (zipSize == 0)
                    return false;

                return true;

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Unzips Task.SettingsRestore as given; the completion event is written only when Unzip
        /// returns true.
        /// </summary>
        protected override bool Restore_Implementation()
        {
            try
            {
                
                OutPut.Write(new NotifyInfo
                {
                    TaskID = Task.TaskID,
                    IsRestore = true,
                    Event = EBEvents.Restore_Unzipping,
                    Type = EventType.Information,
                    Message = String.Format(Constant.Task_Unzipping, RestoreWorker.Backup_Current.ToString(), RestoreWorker.Backup_Count.ToString())
                });

                bool Res= Unzip(Task.SettingsRestore);
                
                if (Res)
                {
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = Task.TaskID,
                        IsRestore = true,
                        Event = EBEvents.Restore_Unziped,
                        Type = EventType.Information,
                        Message = String.Format(Constant.Task_Unzipping_Complete, RestoreWorker.Backup_Current.ToString(), RestoreWorker.Backup_Count.ToString())
                    });
                    return true;
               }
               else
                    return false;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Same database pass as the FTP check, but each stored name is tested with File.Exists, so
        /// a relative name resolves against the process's current directory. Missing files are
        /// marked deleted and reported; returns true only when all exist or there are no rows.
        /// </summary>
        protected override bool Check_BackupIdentity()
        {
            bool Res = true;
            // Maps row ID to stored name; Add throws if an ID repeats.
            Dictionary<long, string> NamesOnHardDrive = new Dictionary<long, string>();

            using (FilesDataBaseDataSetTableAdapters.BackUpFilesTableAdapter TA_BackUpFiles = new FilesDataBaseDataSetTableAdapters.BackUpFilesTableAdapter(true))
            {

                FilesDataBaseDataSet.BackUpFilesDataTable BackUpFiles = new FilesDataBaseDataSet.BackUpFilesDataTable();
                TA_BackUpFiles.FillByTaskID(BackUpFiles, Task.TaskID);
                
                foreach (FilesDataBaseDataSet.BackUpFilesRow r in BackUpFiles.Rows)
                {
                    if (!r.IsDeleted)
                        NamesOnHardDrive.Add(r.ID, r.Name);
                }

                if (NamesOnHardDrive.Count == 0)
                {
                    return Res;
                }

                foreach (long id in NamesOnHardDrive.Keys)
                {
                    if (!File.Exists(NamesOnHardDrive[id]))
                    {
                        TA_BackUpFiles.UpdateDeleted(true, id);

                        Res = false;
                        OutPut.Write(new NotifyInfo
                        {
                            TaskID = Task.TaskID,
                            IsRestore = false,
                            Event = EBEvents.Task_Error,
                            Type = EventType.Warning,
                            Message = String.Format(Constant.Task_BI_File_Not_Found, NamesOnHardDrive[id])
                        });
                    }

                }
            }
            return Res;
        }
    }
}
