/*
 * Backs up a task by building a zip archive in the temp folder and uploading it to an FTP server.
 * Restores by downloading a named archive to the temp folder and unzipping it, and checks that
 * recorded backup files still exist on the server. All three paths connect through
 * PrepareFtpClient, which reads server, credentials, port, timeout and mode from Task.Settings on
 * each call, so settings changed between attempts apply to the next connection. Each path repeats
 * its work up to Task_destinationFTPAdvProxiNumberConnect times and reports through OutPut.Write,
 * pausing between attempts. A 530 login failure ends backup and identity check at once, while
 * restore asks for new credentials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using NORREMEX.ExtraBackup.Common;
using static NORREMEX.ExtraBackup.Common.Translator;
using NORREMEX.ExtraBackup.Service.DataBase;
using FilesDataBaseDataSetTableAdapters = NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters;
using EnterpriseDT.Net.Ftp;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>
    /// Overrides the backup, restore and identity-check steps of ExecutorBase for an FTP
    /// destination.
    /// </summary>
    internal class Executor_FTP : ExecutorBase
    {
        /// <summary>
        /// The value returned by PrepareZIP for the current backup; the upload progress handler
        /// divides byte counts by it, so zero or less turns progress reporting off.
        /// </summary>
        private long zipSize = 0L;

        public Executor_FTP(TaskWork task)
            : base(task)
        {
        }
       

        /// <summary>
        /// Builds the archive, then tries to upload it until one attempt succeeds or the retries
        /// run out. Returns true after a completed upload and false on ThreadAbortException.
        /// Failures already reported end with an exception carrying the text DONT_LOG_EXCEPTION.
        /// The temporary archive is deleted on every way out.
        /// </summary>
        protected override bool BackUP_Implementation()
        {
            // Declared outside the try so the finally block can pass it to DeleteZIP; it stays
            // empty if building the path throws.
            string fromFile="";
            try
            {
                // The archive is built under one fixed name in the temp folder, then uploaded
                // under the name from GetBackupFileName.
                fromFile = Path.GetTempPath() + Path.DirectorySeparatorChar + "temp_zip.zip";
                // The returned size is what upload percentages are measured against.
                zipSize = PrepareZIP(fromFile);

                string backupFileName = GetBackupFileName();
                // Only the bare remote name is stored, without the FTP folder.
                Task.BackUpFileName = backupFileName;

                // If this setting is zero or negative the loop never runs, IsConnectionError stays
                // true and the method reports a connection error without trying.
                int ConnectRetries = Task.Settings.Task_destinationFTPAdvProxiNumberConnect;
                // Becomes false as soon as any attempt gets a connected client and is never set
                // back, so a connect failure on a later attempt takes the transfer-retry branch.
                bool IsConnectionError = true;
                // Stays true unless some attempt finishes the upload or fileupload accepts a late
                // failure.
                bool IsBreak = true;
                // Set by the progress handler, read by the catch block below.
                bool fileupload = false;

                // Attempt counts up from zero, so the number of tries left is shown as
                // ConnectRetries - Attempt, for example 3, 2, 1 with three retries.
                for (int Attempt = 0; Attempt < ConnectRetries; Attempt++)
                {
                    // Null until PrepareFtpClient returns, so the catch blocks skip Close and
                    // CancelTransfer when connecting itself failed.
                    FTPConnection ftpClient = null;

                    try
                    {
                        OutPut.Write(new NotifyInfo
                        {
                            TaskID = Task.TaskID,
                            Event = EBEvents.Connection_TryEstablish,
                            Type = EventType.Information,
                            Message = Constant.Connection_Try_Establish
                        });

                        // PrepareFtpClient disposes its connection itself if Connect throws, so
                        // only a connected client reaches this using block, which disposes it on
                        // every exit including break.
                        using (ftpClient = PrepareFtpClient())
                        {
                            IsConnectionError = false;

                            // Locals captured by the progress delegate; they are new for each
                            // attempt, so a retry reports progress from zero again.
                            long allSize = zipSize;
                            bool hundredSend = false;
                            decimal lastPercent = 0;
                            EnterpriseDT.Net.Ftp.BytesTransferredHandler progressHandler = new EnterpriseDT.Net.Ftp.BytesTransferredHandler(delegate(Object o, BytesTransferredEventArgs e)
                            {
                                // After exactly 100 percent has been seen once, later callbacks of
                                // this attempt are ignored.
                                if (hundredSend) return;
                                // Guards the division below against an empty or unknown size.
                                if (allSize <= 0) return;

                                // Example: 500,000 bytes of a 2,000,000-byte archive gives 25.
                                decimal percent = ((decimal)e.ByteCount / allSize) * 100;

                                if (percent == 100)
                                    hundredSend = true;

                                // A byte count that reaches the archive size is taken as a
                                // finished transfer, so an exception thrown after this point ends
                                // the loop as a success.
                                if (e.ByteCount >= allSize)
                                    fileupload = true;

                                // An event is written only when the percentage grew by more than
                                // one point since the last one written; with lastPercent 25, a
                                // value of 26 is skipped and 26.5 is reported.
                                if (percent - lastPercent > 1)
                                {
                                    OutPut.Write(new NotifyInfo
                                    {
                                        TaskID = Task.TaskID,
                                        Event = EBEvents.Task_Progress,
                                        Type = EventType.Information,
                                        StateComplited = (double)percent,
                                        Message = string.Format(Constant.Task_Copy_Uploading_Progress, percent.ToString("0.00"))
                                    });
                                    lastPercent = percent;
                                }
                            });

                            // Attached before any directory or upload command, so every byte-count
                            // event of the upload reaches it.
                            ftpClient.BytesTransferred += progressHandler;

                            // An empty path leaves the upload in the directory the server gives
                            // after login; otherwise a missing folder is created and made current,
                            // so backupFileName is relative to it.
                            if (!string.IsNullOrEmpty(Task.Settings.Task_destinationFTPPath))
                            {
                                if (!ftpClient.DirectoryExists(Task.Settings.Task_destinationFTPPath))
                                    ftpClient.CreateDirectory(Task.Settings.Task_destinationFTPPath);
                                ftpClient.ChangeWorkingDirectory(Task.Settings.Task_destinationFTPPath);
                            }

                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                Event = EBEvents.Connection_Established,
                                Type = EventType.Information,
                                Message = Constant.Connection_Established
                            });

                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                Event = EBEvents.Task_StateUpdate,
                                Type = EventType.Progress,
                                Message = String.Format(Constant.Task_Copy_Uploading)
                            });

                            // Copies the local temp archive to backupFileName in the current
                            // remote directory; its byte counts drive the progress handler.
                            ftpClient.UploadFile(fromFile, backupFileName);

                            // Close runs before IsBreak is cleared, so an exception from Close
                            // goes to the catch below, where a true fileupload turns it into a
                            // success.
                            if (ftpClient != null)
                                ftpClient.Close();

                            // Clearing IsBreak marks success; break leaves the loop and the using
                            // block disposes the client.
                            IsBreak = false;
                            break;
                        }

                    }
                    catch (FTPAuthenticationException ex1)
                    {
                        // Only a message containing code=530 counts as wrong credentials, and it
                        // ends all retries since the same login is used for every attempt.
                        if (ex1.Message.Contains("code=530"))
                        {
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                Event = EBEvents.Connection_Problem,
                                Type = EventType.Error,
                                Message = Constant.Error_WrongLoginPassword
                            });
                            // Thrown from a catch block, so it skips the sibling catch, leaves the
                            // loop and reaches the outer rethrow and the finally block that
                            // deletes the archive.
                            throw new Exception("DONT_LOG_EXCEPTION");
                        }
                        else
                        {
                            // Other authentication failures count as connection problems: a
                            // warning with the tries left, then the configured pause.
                            LogErrorAndWait(Task.Settings.Task_destinationFTPAddr, ConnectRetries - Attempt);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thread abort ends the backup with false and no further attempts; the
                        // finally block still deletes the archive.
                        if (ex is System.Threading.ThreadAbortException) return false;

                        // Close errors are ignored here because the transfer is already counted as
                        // done.
                        if (fileupload)
                        {
                            if (ftpClient != null)
                                try
                                {
                                    ftpClient.Close();
                                }
                                catch { }
                            IsBreak = false;
                            break;
                        } 

                        // Taken only while no attempt has connected yet; afterwards every failure
                        // is treated as a transfer error.
                        if (IsConnectionError)
                        {
                            LogErrorAndWait(Task.Settings.Task_destinationFTPAddr, ConnectRetries - Attempt);
                        }
                        else
                        {

                            // Asks the client to stop any transfer left running before the next
                            // attempt.
                            if (ftpClient != null)
                                ftpClient.CancelTransfer();

                            // Recognised only by message text, so a locked-file error is reported
                            // separately only when the message contains this phrase.
                            if (ex.Message.Contains("used by another process"))
                                OutPut.Write(new NotifyInfo
                                {
                                    TaskID = Task.TaskID,
                                    Event = EBEvents.Task_Error,
                                    Type = EventType.Error,
                                    Message = String.Format(Constant.Error_File_Locked)
                                }); 
                            // After this warning and the pause the loop starts a new attempt with
                            // a fresh connection.
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                Event = EBEvents.Task_Error,
                                Type = EventType.Warning,
                                Message = String.Format(Constant.Error_Upload_Retry, (ConnectRetries - Attempt).ToString())
                            });
                            Wait(Task.Settings.Task_destinationFTPAdvProxiPause);
                        }
                    }
                }

                // Checked first: no attempt ever connected, which includes the case of zero
                // retries.
                if (IsConnectionError)
                {
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = Task.TaskID,
                        Event = EBEvents.Connection_Problem,
                        Type = EventType.Error,
                        Message = Constant.Error_Connection
                    });
                    throw new Exception("DONT_LOG_EXCEPTION");
                }

                // Connected at least once, but no attempt finished the upload.
                if (IsBreak) 
                {
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = Task.TaskID,
                        Event = EBEvents.Connection_Problem,
                        Type = EventType.Error,
                        Message = String.Format(Constant.Error_Upload, fromFile)
                    });
                    throw new Exception("DONT_LOG_EXCEPTION");
                }
              
                // Reached only after a completed upload or after fileupload accepted a late
                // failure.
                OutPut.Write(new NotifyInfo
                {
                    TaskID = Task.TaskID,
                    Event = EBEvents.Task_Complited,
                    Type = EventType.Information,
                    Message = Constant.Task_Copy_Upload_Complete
                });

                return true;
                
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Runs on every exit: success, early false, or exception.
                DeleteZIP(fromFile);
            }
        }

        /// <summary>
        /// Downloads the archive named in Task.SettingsRestore.ZipFileName from the FTP folder to a
        /// temp file, points ZipFileName at that file and unzips it. Returns false when the folder
        /// or file is missing on the server or on thread abort; reported failures end with the
        /// DONT_LOG_EXCEPTION exception. After success ZipFileName still names the temp file, which
        /// the finally block deletes.
        /// </summary>
        protected override bool Restore_Implementation()
        {
            string zipTarget = "";
            try
            {
                
                 zipTarget = Path.GetTempPath() + Path.DirectorySeparatorChar + "temp_unzip.zip";
                // The remote archive name, read before ZipFileName is replaced with the local path
                // further down.
                string zipFile = Task.SettingsRestore.ZipFileName;

                // Same retry setting as the backup; zero or less means no attempt and a connection
                // error.
                int ConnectRetries = Task.Settings.Task_destinationFTPAdvProxiNumberConnect;
                bool IsConnectionError = true;
                bool IsBreak = true;

                for (int Attempt = 0; Attempt < ConnectRetries; Attempt++)
                {
                    FTPConnection ftpClient = null;
                    try
                    {
                        OutPut.Write(new NotifyInfo
                        {
                            TaskID = Task.TaskID,
                            IsRestore = true,
                            Event = EBEvents.Connection_TryEstablish,
                            Type = EventType.Information,
                            Message = Constant.Connection_Try_Establish
                        });
                        using (ftpClient = PrepareFtpClient())
                        {
                            IsConnectionError = false;

                            // Starts at zero so the handler ignores byte counts until the remote
                            // size is read; the delegate captures the variable, so the later
                            // assignment from the file listing is seen by it.
                            long allSize = 0L;
                            bool hundredSend = false;
                            decimal lastPercent = 0;
                            EnterpriseDT.Net.Ftp.BytesTransferredHandler progressHandler = new EnterpriseDT.Net.Ftp.BytesTransferredHandler(delegate(Object sender, BytesTransferredEventArgs e)
                            {
                                if (hundredSend) return;
                                if (allSize <= 0) return;

                                decimal percent = ((decimal)e.ByteCount / allSize) * 100;

                                if (percent == 100)
                                    hundredSend = true;

                                // Half-point threshold: with lastPercent 10, a value of 10.5 is
                                // skipped and 10.6 reported.
                                if (percent - lastPercent > 0.5M)
                                {
                                    OutPut.Write(new NORREMEX.ExtraBackup.Common.NotifyInfo
                                    {
                                        TaskID = Task.TaskID,
                                        IsRestore = true,
                                        Event = NORREMEX.ExtraBackup.Common.EBEvents.Task_Progress,
                                        Type = NORREMEX.ExtraBackup.Common.EventType.Information,
                                        StateComplited = (double)percent,
                                        Message = string.Format(NORREMEX.ExtraBackup.Common.Translator.Constant.Task_Copy_Downloading_Progress, percent.ToString("0.00"))
                                    });
                                    lastPercent = percent;
                                }
                            });

                            ftpClient.BytesTransferred += progressHandler;

                            // A missing folder or file ends the restore with false and no retry,
                            // since another attempt cannot find it. An empty path is the login
                            // directory, as in the backup.
                            if (!string.IsNullOrEmpty(Task.Settings.Task_destinationFTPPath) && !ftpClient.DirectoryExists(Task.Settings.Task_destinationFTPPath))
                            {
                                OutPut.Write(new NotifyInfo
                                {
                                    TaskID = Task.TaskID,
                                    IsRestore = true,
                                    Event = EBEvents.Connection_Problem,
                                    Type = EventType.Error,
                                    Message = String.Format(Constant.Error_Backup_Not_Found, zipFile)
                                });
                                return false;
                            }
                            if (!string.IsNullOrEmpty(Task.Settings.Task_destinationFTPPath))
                                ftpClient.ChangeWorkingDirectory(Task.Settings.Task_destinationFTPPath);

                            // Looked up in the working directory set just above.
                            if (!ftpClient.Exists(zipFile))
                            {
                                OutPut.Write(new NotifyInfo
                                {
                                    TaskID = Task.TaskID,
                                    IsRestore = true,
                                    Event = EBEvents.Connection_Problem,
                                    Type = EventType.Error,
                                    Message = String .Format(Constant.Error_Backup_Not_Found, zipFile)
                                });
                                return false;
                            }

                            // Takes the first entry returned for the name; its Size becomes the
                            // denominator for download percentages.
                            FTPFile ftpFile = ftpClient.GetFileInfos(zipFile)[0];

                            allSize = ftpFile.Size;

                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                IsRestore = true,
                                Event = EBEvents.Connection_Established,
                                Type = EventType.Information,
                                Message = Constant.Connection_Established
                            });

                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                IsRestore = true,
                                Event = EBEvents.Task_StateUpdate,
                                Type = EventType.Progress,
                                Message = String.Format(Constant.Task_Copy_Downloading, RestoreWorker.Backup_Current.ToString(), RestoreWorker.Backup_Count.ToString())
                            });

                            // Local target first, remote name second; the file lands at the fixed
                            // temp path.
                            ftpClient.DownloadFile(zipTarget, zipFile);

                            if (ftpClient != null)
                                ftpClient.Close();

                            IsBreak = false;
                            break;
                        }
                        
                    }
                    catch (FTPAuthenticationException ex1)
                    {
                        // On wrong credentials the restore sets RestoreWorker.FTPWaitNewAuth,
                        // raises the password request for the server address, and reads
                        // FTPNewAuth_status when that call returns. New credentials go into
                        // Task.Settings, so the next attempt's PrepareFtpClient logs in with them;
                        // the failed attempt still counts against ConnectRetries. Without new
                        // credentials the marker exception ends the restore.
                        if (ex1.Message.Contains("code=530"))
                        {
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                IsRestore = true,
                                Event = EBEvents.Task_Error,
                                Type = EventType.Warning,
                                Message = Constant.Error_WrongLoginPassword
                            });
                            RestoreWorker.FTPWaitNewAuth = true;
                            ExtraBackUpService.FireFTPPassword(Task.Settings.Task_destinationFTPAddr);
                            if (RestoreWorker.FTPNewAuth_status)
                            {
                                Task.Settings.Task_destinationFTPLogin = RestoreWorker.NewLogin;
                                Task.Settings.Task_destinationFTPPass = RestoreWorker.NewPassword;
                            }
                            else
                            {
                                throw new Exception("DONT_LOG_EXCEPTION");
                            }
                        }
                        else
                        {
                            LogErrorAndWait(Task.Settings.Task_destinationFTPAddr, ConnectRetries - Attempt);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A thread abort ends the restore with false; the finally block still
                        // deletes the temp file.
                        if (ex is System.Threading.ThreadAbortException) return false;

                        // There is no byte-count shortcut here, so any failure after connecting,
                        // even after the download, leads to another attempt or to the error below.
                        if (IsConnectionError)
                        {
                            LogErrorAndWait(Task.Settings.Task_destinationFTPAddr, ConnectRetries - Attempt);
                        }
                        else
                        {
                            if (ftpClient != null)
                                ftpClient.CancelTransfer();

                            if (ex.Message.Contains("used by another process"))
                                OutPut.Write(new NotifyInfo
                                {
                                    TaskID = Task.TaskID,
                                    IsRestore = true,
                                    Event = EBEvents.Task_Error,
                                    Type = EventType.Error,
                                    Message = String.Format(Constant.Error_File_Locked)
                                }); 
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                IsRestore = true,
                                Event = EBEvents.Task_Error,
                                Type = EventType.Warning,
                                Message = String.Format(Constant.Error_Download_Retry, (ConnectRetries - Attempt).ToString())
                            });
                            Wait(Task.Settings.Task_destinationFTPAdvProxiPause);
                        }
                    }

                }

                if (IsConnectionError)
                {
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = Task.TaskID,
                        IsRestore = true,
                        Event = EBEvents.Connection_Problem,
                        Type = EventType.Error,
                        Message = Constant.Error_Connection
                    });
                    throw new Exception("DONT_LOG_EXCEPTION");
                }

                // Connected at least once, but no attempt finished the download.
                if (IsBreak)
                {
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = Task.TaskID,
                        IsRestore = true,
                        Event = EBEvents.Connection_Problem,
                        Type = EventType.Error,
                        Message = String.Format(Constant.Error_Upload, zipTarget)
                    });
                    throw new Exception("DONT_LOG_EXCEPTION");
                }

                OutPut.Write(new NotifyInfo
                {
                    TaskID = Task.TaskID,
                    IsRestore = true,
                    Event = EBEvents.Task_Complited,
                    Type = EventType.Information,
                    Message = String.Format(Constant.Task_Copy_Download_Complete, RestoreWorker.Backup_Current.ToString(), RestoreWorker.Backup_Count.ToString())
                });

                // Must come before Unzip, which receives SettingsRestore and so is handed the
                // local temp path instead of the remote name.
                Task.SettingsRestore.ZipFileName = zipTarget;
                OutPut.Write(new NotifyInfo
                {
                    TaskID = Task.TaskID,
                    IsRestore = true,
                    Event = EBEvents.Restore_Unzipping,
                    Type = EventType.Progress,
                    Message = String.Format(Constant.Task_Unzipping, RestoreWorker.Backup_Current.ToString(), RestoreWorker.Backup_Count.ToString())
                });
                // Its return value is not used; only an exception stops the completion event
                // below.
                Unzip(Task.SettingsRestore);
                OutPut.Write(new NotifyInfo
                {
                    TaskID = Task.TaskID,
                    IsRestore = true,
                    Event = EBEvents.Restore_Unziped,
                    Type = EventType.Progress,
                    Message = String.Format(Constant.Task_Unzipping_Complete, RestoreWorker.Backup_Current.ToString(), RestoreWorker.Backup_Count.ToString())
                });

                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Deletes the downloaded archive on every exit, after Unzip has run on success.
                DeleteZIP(zipTarget);
            }
        }

                    
        /// <summary>
        /// Creates and connects a client from the current Task.Settings values; since they are read
        /// on each call, credentials replaced during a restore take effect on the next attempt.
        /// </summary>
        private EnterpriseDT.Net.Ftp.FTPConnection PrepareFtpClient()
        {
            string ftpServer = Task.Settings.Task_destinationFTPAddr;
            string ftpLogin = Task.Settings.Task_destinationFTPLogin;
            string ftpPass = Task.Settings.Task_destinationFTPPass;
            int ftpPort = Task.Settings.Task_destinationFTPPort;

            FTPConnection ftp = new FTPConnection();
            ftp.AutoLogin = true;
            ftp.ServerAddress = ftpServer;
            ftp.UserName = ftpLogin;
            ftp.Password = ftpPass;
            ftp.ServerPort = ftpPort;
            // The setting is multiplied by 1000, so 30 becomes 30000.
            ftp.Timeout = 1000 * Task.Settings.Task_destinationFTPAdvProxiTimeout;
            try
            {
                // With AutoLogin on, login is part of Connect, so wrong credentials surface here
                // as FTPAuthenticationException for the callers' catch blocks.
                ftp.Connect();
            }
            catch
            {
                // Disposes the client before rethrowing, so a failed connect leaves nothing open
                // and the caller's using never receives it.
                ftp.Dispose();
                throw;
            }
            // Connect mode and binary transfer type are set after connecting but before any
            // listing or transfer; binary keeps the zip bytes unchanged.
            if (Task.Settings.Task_destinationFTPPassive)
            {
                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.PASV;
            }
            else
            {
                ftp.ConnectMode = EnterpriseDT.Net.Ftp.FTPConnectMode.ACTIVE;
            }
            ftp.TransferType = EnterpriseDT.Net.Ftp.FTPTransferType.BINARY;

            return ftp;
        }

        /// <summary>
        /// Used for connection-level failures: one warning naming the server and the tries left,
        /// then the configured pause. The event carries no IsRestore flag, also when called from
        /// the restore.
        /// </summary>
        private void LogErrorAndWait(string ftpServer, int RetriesLeft)
        {
            OutPut.Write(new NotifyInfo
            {
                TaskID = Task.TaskID,
                Event = EBEvents.Task_Error,
                Type = EventType.Warning,
                Message = String.Format(Constant.Error_Connection_Retry, ftpServer, RetriesLeft.ToString())
            });

            Wait(Task.Settings.Task_destinationFTPAdvProxiPause);
        }

        /// <summary>
        /// Compares this task's non-deleted BackUpFiles rows with files in the FTP folder, marks
        /// each missing one deleted in the database and warns about it. Returns true when nothing
        /// is missing or there are no rows, and false on a missing folder, a missing file or thread
        /// abort. A 530 login failure ends with the marker exception.
        /// </summary>
        protected override bool Check_BackupIdentity()
        {
            bool Res = true;
            // Maps row ID to stored name; Add throws if an ID repeats.
            Dictionary<long, string> NamesOnServer = new Dictionary<long, string>();

            using (FilesDataBaseDataSetTableAdapters.BackUpFilesTableAdapter TA_BackUpFiles = new FilesDataBaseDataSetTableAdapters.BackUpFilesTableAdapter(true))
            {
                FilesDataBaseDataSet.BackUpFilesDataTable BackUpFiles = new FilesDataBaseDataSet.BackUpFilesDataTable();
                TA_BackUpFiles.FillByTaskID(BackUpFiles, Task.TaskID);

                foreach (FilesDataBaseDataSet.BackUpFilesRow r in BackUpFiles.Rows)
                {
                    if (!r.IsDeleted)
                        NamesOnServer.Add(r.ID, r.Name);
                }

                // With no rows to check, no connection is opened.
                if (NamesOnServer.Count == 0)
                {
                    return Res;
                }

                int ConnectRetries = Task.Settings.Task_destinationFTPAdvProxiNumberConnect;
                bool IsConnectionError = true;

                for (int Attempt = 0; Attempt < ConnectRetries; Attempt++)
                {
                    FTPConnection ftpClient = null;
                    try
                    {
                        OutPut.Write(new NotifyInfo
                        {
                            TaskID = Task.TaskID,
                            Event = EBEvents.Connection_TryEstablish,
                            Type = EventType.Information,
                            Message = Constant.Connection_Try_Establish
                        });
                        using (ftpClient = PrepareFtpClient())
                        {
                            IsConnectionError = false;

                            // If the whole folder is gone, only a warning is sent and false
                            // returned; the records are not marked as deleted. An empty path is
                            // the login directory.
                            if (!string.IsNullOrEmpty(Task.Settings.Task_destinationFTPPath) && !ftpClient.DirectoryExists(Task.Settings.Task_destinationFTPPath))
                            {
                                Res = false;
                                OutPut.Write(new NotifyInfo
                                {
                                    TaskID = Task.TaskID,
                                    IsRestore = false,
                                    Event = EBEvents.Task_Error,
                                    Type = EventType.Warning,
                                    Message = String.Format(Constant.Task_BI_File_Not_Found, Task.Settings.Task_destinationFTPPath)
                                });
                                return Res;
                            }
                            if (!string.IsNullOrEmpty(Task.Settings.Task_destinationFTPPath))
                                ftpClient.ChangeWorkingDirectory(Task.Settings.Task_destinationFTPPath);

                            // Each name is looked up relative to the working directory; a missing
                            // one is marked deleted at once, so marks made before a later failure
                            // stay even if the attempt is retried.
                            foreach (long id in NamesOnServer.Keys)
                            {
                                if (!ftpClient.Exists(NamesOnServer[id]))
                                {
                                    TA_BackUpFiles.UpdateDeleted(true, id);

                                    Res = false;
                                    OutPut.Write(new NotifyInfo
                                    {
                                        TaskID = Task.TaskID,
                                        IsRestore = false,
                                        Event = EBEvents.Task_Error,
                                        Type = EventType.Warning,
                                        Message = String.Format(Constant.Task_BI_File_Not_Found, NamesOnServer[id])
                                    });
                                }

                            }
                            // Returning inside the using disposes the client; there is no explicit
                            // Close on this path.
                            return Res;
                        }

                    }
                    catch (FTPAuthenticationException ex1)
                    {
                        if (ex1.Message.Contains("code=530"))
                        {
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                Event = EBEvents.Connection_Problem,
                                Type = EventType.Error,
                                Message = Constant.Error_WrongLoginPassword
                            });
                            throw new Exception("DONT_LOG_EXCEPTION");
                        }
                        else
                        {
                            LogErrorAndWait(Task.Settings.Task_destinationFTPAddr, ConnectRetries - Attempt);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is System.Threading.ThreadAbortException) return false;

                        if (IsConnectionError)
                        {
                            LogErrorAndWait(Task.Settings.Task_destinationFTPAddr, ConnectRetries - Attempt);
                        }
                        else
                        {
                            if (ftpClient != null)
                                ftpClient.CancelTransfer();

                            if (ex.Message.Contains("used by another process"))
                                OutPut.Write(new NotifyInfo
                                {
                                    TaskID = Task.TaskID,
                                    Event = EBEvents.Task_Error,
                                    Type = EventType.Error,
                                    Message = String.Format(Constant.Error_File_Locked)
                                });
                            OutPut.Write(new NotifyInfo
                            {
                                TaskID = Task.TaskID,
                                Event = EBEvents.Task_Error,
                                Type = EventType.Warning,
                                Message = String.Format(Constant.Error_Upload_Retry, (ConnectRetries - Attempt).ToString())
                            });
                            Wait(Task.Settings.Task_destinationFTPAdvProxiPause);
                        }
                    }
                }
            }
            // Reached only when every attempt failed; Res is then true unless an earlier attempt
            // already found a missing file, and no connection error event is written here.
            return Res;
        }
    }
}
