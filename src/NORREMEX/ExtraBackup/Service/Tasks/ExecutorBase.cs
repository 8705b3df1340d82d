/*
 * Base for the executors that write a task's files to a destination and restore them, with the
 * subclass chosen by the task's destination type. BackUP counts files and folders and can check
 * backup identity first. It then keeps only files that are new or changed since the database last
 * recorded them, runs the subclass backup under impersonation and, on success, stores the archive
 * record and its file list. Restore runs the subclass restore under impersonation; subclasses use
 * Unzip, which waits on static status fields. Callback code sets those fields through
 * SetOverwriteStatus and SetNotFoundStatus while the worker thread polls them. Being static, these
 * fields are shared by every executor in the process, and ResetUnzipStatus returns them to Unset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NORREMEX.ExtraBackup.Common;
using System.Diagnostics;
using Ionic.Zip;
using NORREMEX.ExtraBackup.Service.DataBase;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    public abstract class ExecutorBase
    {
        TaskWork task;

        public TaskWork Task { get => task; set => task = value; }

        public ExecutorBase(TaskWork task)
        {
            Task = task;
        }

        /// <summary>
        /// Any destination without its own case, including HardDrive itself, gets
        /// Executor_HardDrive.
        /// </summary>
        static public ExecutorBase GetExecutor(TaskWork task)
        {
            ExecutorBase eb = null;
            switch (task.Settings.Task_destination)
            {
                case NORREMEX.ExtraBackup.Common.Task.DestinationVariant.HardDrive:
                    eb = new Executor_HardDrive(task);
                    break;
                case NORREMEX.ExtraBackup.Common.Task.DestinationVariant.FTP:
                    eb = new Executor_FTP(task);
                    break;
                case NORREMEX.ExtraBackup.Common.Task.DestinationVariant.RemovableMedia:
                    eb = new Executor_Removable(task);
                    break;
                default:
                    eb = new Executor_HardDrive(task);
                    break;
            }
            return eb;
        }
        /// <summary>
        /// Returns null when the task lookup gives null; otherwise it picks the executor from the
        /// loaded task's destination.
        /// </summary>
        static public ExecutorBase GetExecutor(long taskID)
        {
            TaskWork task = GetTaskByID(taskID);
            if (task == null)
                return null;
            return GetExecutor(task);
        }

        public bool BackUP()
        {
            if (this.Task == null)
                return false;
            bool fileStatus = false;

            OutPut.Write(new NotifyInfo
            {
                TaskID = this.Task.TaskID,
                Event = EBEvents.TaskProcessFileToBackUp,
                Type = EventType.message,
                IsRestore = false,
                Message = Translator.Constant.Task_Generating_Filelist,
                StateComplited = 0.00
            });

            int fileCount = this.Task.Files.Count;
            int folderCount;
            // folderCount adds up the path segments of each distinct directory rather than
            // counting folders. For example, files in C:\a\b and C:\a give the directories
            // "C:\a\b" (3 segments) and "C:\a" (2), so the count is 5.
            List<string> DirectoryList = new List<string>();

            foreach (FileData fd in this.Task.Files)
            {
                if (!DirectoryList.Contains(Path.GetDirectoryName(fd.Name)))
                    DirectoryList.Add(Path.GetDirectoryName(fd.Name));
            }
            folderCount = 0;
            foreach (string sd in DirectoryList)
            {
                string[] folderNames = sd.Split(Path.DirectorySeparatorChar);

                folderCount += folderNames.Length;
            }

            OutPut.Write(new NotifyInfo
            {
                TaskID = this.Task.TaskID,
                Event = EBEvents.StartProcessFileToBackUp,
                Type = EventType.message,
                IsRestore = false,
                Message = Translator.Constant.Task_Checking_Backups_Identity
            });


            // Without CheckBackup, identity is taken as correct and the list is filtered as usual.
            bool backupIdentityOk = true;

            if (Task.Settings.CheckBackup)
            {
                backupIdentityOk = Check_BackupIdentity();
            }
 
            OutPut.Write(new NotifyInfo
            {
                TaskID = this.Task.TaskID,
                Event = EBEvents.CompleteProcessFileToBackUp,
                Type = EventType.message,
                IsRestore = false,
                Message = string.Format(Translator.Constant.Task_Generating_Filelist_Started, fileCount.ToString(), folderCount.ToString())
            });
 

            // When the identity check fails, the list is not filtered, so every file of the task
            // is backed up.
            if (backupIdentityOk)
            {
                this.Task.Files = GetFilesToBackUp(this.Task.Files, this.Task.TaskID);
            }


            OutPut.Write(new NotifyInfo
            {
                TaskID = this.Task.TaskID,
                Event = EBEvents.CompleteProcessFileToBackUp,
                Type = EventType.message,
                IsRestore = false,
                Message = string.Format(Translator.Constant.Task_Generating_Filelist_Completed, this.Task.Files.Count)
            });

            // An empty filtered list counts as success: no archive is made and nothing is written
            // to the database.
            if (this.Task.Files.Count == 0)
            {
                OutPut.Write(new NotifyInfo
                {
                    IsRestore = false,
                    TaskID = this.Task.TaskID,
                    Event = EBEvents.CompleteProcessFileToBackUp,
                    Type = EventType.message,
                    Message = Translator.Constant.Task_Real_Nothing_To_Do 
                });
                return true;
            }
            // The counts are recomputed over the filtered list, which is what will actually be
            // archived.
            fileCount = this.Task.Files.Count;

            DirectoryList = new List<string>();
            long sourceSize = 0;
            folderCount = 0;
            foreach (FileData fd in this.Task.Files)
            {
                if (!DirectoryList.Contains(Path.GetDirectoryName(fd.Name)))
                    DirectoryList.Add(Path.GetDirectoryName(fd.Name));

                sourceSize += fd.FileSize;
            }

            // The source size is the sum of FileSize over the filtered files only.
            Task.Settings.SetSourceSize(sourceSize); 

            foreach (string sd in DirectoryList)
            {
                string[] folderNames = sd.Split(Path.DirectorySeparatorChar);

                folderCount += folderNames.Length;
            }

            OutPut.Write(new NotifyInfo
            {
                TaskID = this.Task.TaskID,
                Event = EBEvents.TaskProcessFileToBackUp,
                Type = EventType.message,
                IsRestore = false,
                Message = string.Format(Translator.Constant.Task_Real_Stats, fileCount.ToString(), folderCount.ToString())
            });

            // The impersonation scope also covers the database writes and ends after the return
            // value is taken.
            using (var wi = new WindowsImpersonation(this.Task))
            {
                fileStatus = this.BackUP_Implementation();
                if (fileStatus)
                {

                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = this.Task.TaskID,
                        Event = EBEvents.WriteDataBase,
                        Type = EventType.message,
                        IsRestore = false,
                        Message = string.Format(Translator.Constant.Task_Writing_Data_Database)
                    });
                    // The archive record and its per-file rows are written only when the subclass
                    // reports success; the file rows are linked to the ID returned by the archive
                    // insert.
                    string backupFileSettings = Task.Settings.Serialize();
                    var backupFileID = DB_BackUpFiles.Insert(Task.BackUpFileName, Task.TaskID, backupFileSettings);

                    DB_Files.InsertFiles(this.Task.Files, this.Task.TaskID, backupFileID);
                }


                return fileStatus;
            }
        }
        public bool Restore()
        {
            if (this.Task == null)
                return false;

            using (var wi = new WindowsImpersonation(this.Task))
            {
                bool fileStatus = this.Restore_Implementation();

                return fileStatus;
            }
        }

        protected abstract bool Check_BackupIdentity();

        protected abstract bool BackUP_Implementation();

        protected abstract bool Restore_Implementation();

        #region static
        /// <summary>
        /// The status fields are volatile because the restore thread polls them while service
        /// callbacks change them. The plain string fields are always set before the matching
        /// status, so a reader that sees the new status also sees the name.
        /// </summary>
        static volatile UnZipWaitStatus UnzipStatus = UnZipWaitStatus.Unset;
        static string newZipfileName = string.Empty;
        static volatile NotFoundWaitStatus FileNotFoundStatus = NotFoundWaitStatus.Unset;
        static string newBackupFileName = string.Empty;

        static public void SetOverwriteStatus(OverwriteResponse response)
        {
            newZipfileName = response.NewZipFileName;
            UnzipStatus = response.Status;
        }
        /// <summary>
        /// A replacement file name is kept only for the NewName answer; any other answer clears it.
        /// </summary>
        static public void SetNotFoundStatus(NotFoundResponce responce)
        {
            if (responce.Status == NotFoundWaitStatus.NewName)
            {
                newBackupFileName = responce.NewFileName;
            }
            else
            {
                newBackupFileName = string.Empty;
            }
            FileNotFoundStatus = responce.Status;
        }
        static public void ResetUnzipStatus()
        {
            UnzipStatus = UnZipWaitStatus.Unset;
            newZipfileName = string.Empty;
            newBackupFileName = string.Empty;
            FileNotFoundStatus = NotFoundWaitStatus.Unset;
        }


        /// <summary>
        /// The result of Load is ignored; the last run date is set and a TaskWork is built from the
        /// ID in every case.
        /// </summary>
        static public TaskWork GetTaskByID(long ID)
        {
            NORREMEX.ExtraBackup.Common.Task task = new NORREMEX.ExtraBackup.Common.Task();
            task.Load(ID);
            task.SetLastRunDate();
            return TaskWork.CreateInstance(task, ID);
        }
        #endregion
        /// <summary>
        /// Keeps a file when the database has no last write time for its name among the task's
        /// available backups, or when the stored ticks are older than the file's current
        /// LastWriteTime.
        /// </summary>
        System.Collections.Generic.List<FileData> GetFilesToBackUp(System.Collections.Generic.List<FileData> files, long taskID)
        {
            System.Collections.Generic.List<FileData> resultFiles = new System.Collections.Generic.List<FileData>();
            decimal progress = 0;
            decimal currentProgress = 0;
            int counter = 0;

           List<long> taskBackups = DB_BackUpFiles.Get_Available_Task_Backups(taskID);


            foreach (FileData file in files)
            {
                counter++;
                currentProgress = counter / (decimal)files.Count * 100;
                // progress is incremented before the comparison. With 50 files, the first pass
                // gives currentProgress 2 and progress 1, so a 2.00 percent notice is sent and
                // progress becomes 2.
                if (++progress < currentProgress)
                {
                    var info = new NotifyInfo
                    {
                        Event = EBEvents.TaskProcessFileToBackUp,
                        IsRestore = false,
                        Message = string.Format(Translator.Constant.Task_Generating_Filelist_Percent, currentProgress.ToString("0.00")),
                        TaskID = taskID,
                        Type = EventType.message,
                        StateComplited = (double)currentProgress
                    };
                    OutPut.Write(info);
                    progress = currentProgress;
                }


                long? lastFileWrite = DB_Files.GetLastWriteTime(file.Name, this.Task.TaskID, taskBackups);
                if (!lastFileWrite.HasValue)
                {
                    resultFiles.Add(file);
                    continue;
                }

                // A stored time equal to or newer than the file's time leaves the file out.
                if (lastFileWrite < file.LastWriteTime.Ticks && lastFileWrite.HasValue)
                {
                    resultFiles.Add(file);
                    continue;
                }
            }

            return resultFiles;
        }

        /// <summary>
        /// Polls every millisecond until Sec seconds have passed; Wait(1.5) returns once the
        /// stopwatch reaches 1500 ms.
        /// </summary>
        protected void Wait(double Sec)
        {
            var sw = new Stopwatch();
            sw.Start();
            while (true)
            {
                if (!System.Threading.Thread.CurrentThread.IsAlive)
                {
                    sw.Stop();
                    return;
                }

                if (sw.ElapsedMilliseconds >= Sec * 1000)
                {
                    sw.Stop();
                    return;
                }

                System.Threading.Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Archives Task.Files into zipFileName, which is also set as the archive comment, and
        /// returns the size that Zipper reports through its out parameter.
        /// </summary>
        protected long PrepareZIP(string zipFileName)
        {
            try
            {
                OutPut.Write(new NotifyInfo
                {
                    TaskID = this.Task.TaskID,
                    Event = EBEvents.StartZipping,
                    Type = EventType.message,
                    Message = Translator.Constant.Task_Zipping
                }
                );

                long Size = 0;
                ZipParameters ZipData = new ZipParameters();
                ZipData.Comment = zipFileName;


                // A non-empty task password switches on WinZip AES-256; an empty or null one
                // produces an unencrypted archive.
                if (!string.IsNullOrEmpty(Task.Settings.TaskCompressPassword))
                {
                    ZipData.Encryption = Ionic.Zip.EncryptionAlgorithm.WinZipAes256;
                    ZipData.Password = Task.Settings.TaskCompressPassword;
                }
                else
                {
                    ZipData.Encryption = Ionic.Zip.EncryptionAlgorithm.None;
                    ZipData.Password = null;
                }

                ZipData.ZipName = zipFileName;
                Zipper.ZipFiles(Task.Files, ZipData, Task.TaskID, out Size);

                // A size of 0 stores no size and sends no completion message. Failures while
                // storing the size are ignored so that the message is still sent.
                if (Size > 0)
                {
                    try
                    {
                        Task.Settings.SetBackUpSize(Size);
                    }
                    catch { }

                    // Shows the size divided by 1000 using whole-number division, with a space as
                    // the group separator and no decimals: 1234567 bytes appear as "1 234".
                    System.Globalization.NumberFormatInfo nfi = new System.Globalization.NumberFormatInfo();
                    nfi.NumberGroupSeparator = " ";
                    nfi.NumberDecimalDigits = 0;

                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = this.Task.TaskID,
                        Event = EBEvents.CompleteZippind,
                        Type = EventType.message,
                        Message = string.Format(Translator.Constant.Task_Zipping_Complete, (Size / 1000).ToString("N", nfi))
                    }
                    );

                }
                return Size;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Does nothing for an empty name or a missing file, and any deletion error is ignored.
        /// </summary>
        protected void DeleteZIP(string zipFileName)
        {
            try
            {
                if (string.IsNullOrEmpty(zipFileName))
                    return;

                if (File.Exists(zipFileName))
                {
                    System.IO.File.Delete(zipFileName);
                }
            }
            catch (Exception)
            {
            }
        }
        protected string GetBackupFileName()
        {
            // The name includes the UTC time down to the second.
            string fileName = "ExtraBackup-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-UTC") + ".zip";

            return fileName;
        }

        /// <summary>
        /// Works in two phases: first it finds the archive, asking the user for another name when
        /// it is missing, then it extracts each requested file into its target directory according
        /// to the shared overwrite status.
        /// </summary>
        protected bool Unzip(TaskRestore taskRestore)
        {

            string backupFileName = taskRestore.ZipFileName;

            bool loop = true;
            while (loop)
            {
                // A Cancel left from an earlier call stays in effect until ResetUnzipStatus is
                // called, so the method returns at once.
                if (FileNotFoundStatus == NotFoundWaitStatus.Cancel)
                {
                    return false;
                }
                if (!File.Exists(backupFileName))
                {
                    // The not-found request is sent only while the status is Unset; later passes
                    // through the loop only poll for the answer.
                    if (FileNotFoundStatus == NotFoundWaitStatus.Unset)
                    {
                        OutPut.Write(new NotifyInfo
                        {
                            TaskID = this.Task.TaskID,
                            Event = EBEvents.Warning,
                            Type = EventType.warning,
                            IsRestore = true,
                            Message = string.Format(Translator.Constant.Error_Backup_Not_Found, backupFileName)
                        });
                        OutPut.Write(new NotifyInfo
                        {
                            TaskID = this.Task.TaskID,
                            Event = EBEvents.Warning,
                            Type = EventType.warning,
                            IsRestore = true,
                            Message = Translator.Constant.Warning_Waiting_User_Responce
                        }
                        );
                        var request = new NotFoundRequest();
                        request.FileName = backupFileName;
                        request.TaskID = Worker.CurrentTask.TaskID;
                        // Waiting is set before the callback fires, so an answer that arrives
                        // during the callback is not overwritten.
                        FileNotFoundStatus = NotFoundWaitStatus.Waiting;

                        ExtraBackUpService.FireNotFoundCallback(request);
                    }
                    switch (FileNotFoundStatus)
                    {
                        case NotFoundWaitStatus.Waiting:
                            // Each poll sleeps 100 ms and then probes the interface mutex; if no
                            // interface process holds it, no answer can come, so the restore is
                            // cancelled.
                            System.Threading.Thread.Sleep(100);

                            bool createdNew;
                            var interfaceMutex = new System.Threading.Mutex(false, "NORREMEX ExtraBackup Interface", out createdNew);
                            interfaceMutex.Close();
                            if (createdNew)
                            {
                                FileNotFoundStatus = NotFoundWaitStatus.Cancel;
                                return false;
                            }
                            break;
                        case NotFoundWaitStatus.Skip:
                            FileNotFoundStatus = NotFoundWaitStatus.Unset;
                            return false;
                        // The loop ends here and extraction continues with the name the user
                        // supplied.
                        case NotFoundWaitStatus.NewName:
                            FileNotFoundStatus = NotFoundWaitStatus.Unset;
                            backupFileName = newBackupFileName;
                            loop = false;
                            break;
                        case NotFoundWaitStatus.Cancel:
                            return false;

                    }


                }
                else
                {
                    loop = false;
                }
            }



            // Each entry maps an archived file record to the directory it should be extracted
            // into.
            Dictionary<Service.DataBase.DB_Files.FileInfo, string> fileList = taskRestore.FilesToUnzip;
            bool overWrite = taskRestore.OverWrite;
            foreach (Service.DataBase.DB_Files.FileInfo fileInfo in fileList.Keys)
            {
                string unzipFileName;
                try
                {
                    unzipFileName = fileList[fileInfo];

                    if (!Directory.Exists(unzipFileName))
                    {
                        Directory.CreateDirectory(unzipFileName);

                    }
                    // On the first file, overwrite permission turns Unset into CanWrite for the
                    // whole run; otherwise every file goes through the Waiting check.
                    if (UnzipStatus == UnZipWaitStatus.Unset)
                    {
                        if (overWrite)
                            UnzipStatus = UnZipWaitStatus.CanWrite;
                        else
                            UnzipStatus = UnZipWaitStatus.Waiting;
                    }
                    bool skipMemory = false;
                    bool canMemory = false;
                    // In Waiting or SkipAll mode the target path is checked. Under SkipAll an
                    // existing file is passed over with no byte count. Under Waiting, an existing
                    // file triggers the overwrite callback without waiting for the answer here.
                    if (UnzipStatus == UnZipWaitStatus.Waiting || UnzipStatus == UnZipWaitStatus.SkipAll)
                    {
                        string existsFile = unzipFileName + Path.DirectorySeparatorChar + Path.GetFileName(fileInfo.FileName);

                        if (File.Exists(existsFile))
                        {
                            if (UnzipStatus == UnZipWaitStatus.SkipAll)
                                continue;

                            var fileInfoOverwrite = new OverwriteRequest();
                            fileInfoOverwrite.FileName = fileInfo.FileName;
                            fileInfoOverwrite.FileSize = fileInfo.FileSize;
                            fileInfoOverwrite.DateCreated = fileInfo.DateModify;
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = this.Task.TaskID,
                                IsRestore = true,
                                Event = EBEvents.Warning,
                                Type = EventType.warning,
                                Message = string.Format(Translator.Constant.Warning_File_Exists, fileInfo.FileName)
                            });
                            ExtraBackUpService.FireOverwriteCallback(fileInfoOverwrite);
                        }
                        else
                        {
                            // A missing target under SkipAll is marked for extraction, since it
                            // does not conflict. Under Waiting it gets CanWrite for this file
                            // only, and the status goes back to Waiting after extraction.
                            if (UnzipStatus == UnZipWaitStatus.SkipAll)
                            {
                                skipMemory = true;
                            }
                            else
                            {
                                canMemory = true;
                                UnzipStatus = UnZipWaitStatus.CanWrite;
                            }
                        }
                    }
                    try
                    {
                        // Cancel ends the restore with true and leaves the status at Waiting for
                        // the next prompt.
                        if (UnzipStatus == UnZipWaitStatus.Cancel)
                        {
                            UnzipStatus = UnZipWaitStatus.Waiting;
                            return true;
                        }
                        else if (UnzipStatus == UnZipWaitStatus.Skip)
                        {
                            // Skipped files still add their size to RestoreWorker.currentBytes, so
                            // restore progress reaches the full total.
                            RestoreWorker.currentBytes += fileInfo.FileSize;
                            UnzipStatus = UnZipWaitStatus.Waiting;
                            continue;
                        }
                        else if (UnzipStatus == UnZipWaitStatus.SkipAll)
                        {
                            if (skipMemory)
                            {
                                Zipper.UnZipFiles(backupFileName, fileInfo.FileName, unzipFileName, Task.Settings.TaskCompressPassword, Task.TaskID);
                            }
                            else
                            {
                                RestoreWorker.currentBytes += fileInfo.FileSize;
                            }
                            skipMemory = false;
                            continue;
                        }
                        else if (UnzipStatus == UnZipWaitStatus.Rename)
                        {
                            // Rename and OverWrite apply to one file and then return to Waiting;
                            // OverWriteAll stays in force. All three pass newZipfileName as the
                            // target name.
                            UnzipStatus = UnZipWaitStatus.Waiting;
                            Zipper.UnZipFiles(backupFileName, fileInfo.FileName, unzipFileName, Task.Settings.TaskCompressPassword, newZipfileName, Task.TaskID);
                        }
                        else if (UnzipStatus == UnZipWaitStatus.OverWrite)
                        {
                            UnzipStatus = UnZipWaitStatus.Waiting;
                            Zipper.UnZipFiles(backupFileName, fileInfo.FileName, unzipFileName, Task.Settings.TaskCompressPassword, newZipfileName, Task.TaskID);
                        }
                        else if (UnzipStatus == UnZipWaitStatus.OverWriteAll)
                        {
                            Zipper.UnZipFiles(backupFileName, fileInfo.FileName, unzipFileName, Task.Settings.TaskCompressPassword, newZipfileName, Task.TaskID);
                        }
                        else if (UnzipStatus == UnZipWaitStatus.CanWrite)
                        {
                            Zipper.UnZipFiles(backupFileName, fileInfo.FileName, unzipFileName, Task.Settings.TaskCompressPassword, Task.TaskID);
                            if (canMemory)
                            {
                                UnzipStatus = UnZipWaitStatus.Waiting;
                                canMemory = false;
                            }
                        }
                    }
                    finally
                    {
                        // Clearing the name after every file, including on continue and return,
                        // keeps a rename from carrying over to the next file.
                        newZipfileName = "";
                        skipMemory = false;
                        canMemory = false;
                    }
                }
                catch (Exception ex)
                {
                    // A thread abort stops the restore with false; any other error is reported for
                    // that file and the loop moves on.
                    if (ex is System.Threading.ThreadAbortException)
                        return false;

                    
                     OutPut.Write(new NotifyInfo
                    {
                        TaskID = this.Task.TaskID,
                        Type = EventType.error,
                        Event = EBEvents.Error,
                        Message = string.Format(Translator.Constant.Error_Extract_File_From_Backup, fileInfo.FileName, backupFileName, ex.Message),
                        ExceptionDescription = ex.StackTrace

                    });
                }

            }
            // Returns true even when some files failed to extract, because those failures were
            // only reported.
            return true;
        }
    }
}
