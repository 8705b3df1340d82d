/*
 * Holds the texts the program shows as static fields and can replace them from a language file
 * chosen by Settings.settings.Language. Settings.Load must therefore run before
 * LoadTranslationFromFile, or nothing is loaded. Each line of the file names a field of Constant
 * and gives its new text. Fields that are not named keep their English defaults, and an unknown
 * name is ignored.
 */
using System;
using System.IO;
using System.Reflection;

namespace NORREMEX.ExtraBackup.Common
{
    public static class Translator
    {
        /// <summary>
        /// Načte překlad pro jazyk z nastavení: soubor Languages\&lt;jazyk&gt;.txt ve složce
        /// programu, řádky Název=Text. Uvedené texty nahradí výchozí, ostatní zůstanou.
        /// </summary>
        public static void LoadTranslationFromFile()
        {
            // When no settings are loaded yet, or the language is empty, the built-in texts stay.
            if (Settings.settings == null || string.IsNullOrEmpty(Settings.settings.Language))
                return;

            string fileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", Settings.settings.Language + ".txt");
            // A missing language file is not an error; the defaults stay in place.
            if (!File.Exists(fileName))
                return;

            foreach (string line in File.ReadAllLines(fileName))
            {
                // The line is split at the first '=', so the text may contain further '=':
                // "Error_Task=Failed = {0}" gives the key Error_Task and the text "Failed = {0}".
                int separator = line.IndexOf('=');
                // Both -1 (no '=') and 0 (empty name) skip the line.
                if (separator <= 0)
                    continue;
                // Only the name is trimmed; the text after '=' is kept exactly, including leading
                // spaces. A name repeated later in the file overwrites the earlier text, because
                // lines are applied in order.
                FieldInfo field = typeof(Constant).GetField(line.Substring(0, separator).Trim(), BindingFlags.Public | BindingFlags.Static);
                if (field != null)
                    field.SetValue(null, line.Substring(separator + 1));
            }
        }

        /// <summary>
        /// The field names act as keys in the language files, so renaming a field leaves existing
        /// translations for it unused. The fields are not readonly because the loader assigns them
        /// through reflection.
        /// </summary>
        public static class Constant
        {
            public static string Task_Run = "Task started";
            public static string Task_Restore_Run = "Restore started";
            public static string Task_Done = "Task finished";
            public static string Task_All_Done = "All tasks finished";
            public static string Task_Generating_Filelist = "Generating the file list";
            /// <summary>
            /// Texts with {0} or {1} are composite format templates. The loader copies a
            /// translation verbatim and does not check that it keeps the same placeholders.
            /// </summary>
            public static string Task_Generating_Filelist_Percent = "Generating the file list: {0} %";
            public static string Task_Generating_Filelist_Started = "Found {0} files in {1} folders";
            public static string Task_Generating_Filelist_Completed = "Files to back up: {0}";
            public static string Task_Checking_Backups_Identity = "Checking the backups";
            public static string Task_BI_File_Not_Found = "Backup {0} is missing, the next backup holds all files";
            public static string Task_Real_Nothing_To_Do = "Nothing to back up, no file has changed";
            public static string Task_Real_Stats = "Backing up {0} files from {1} folders";
            public static string Task_Zipping = "Compressing the files";
            public static string Task_Zipping_Progress = "Compressing: {0} %";
            public static string Task_Zipping_Complete = "Archive complete: {0} kB";
            public static string Task_Writing_Data_Database = "Writing the backup to the database";
            public static string Task_Copy_Uploading = "Uploading the backup";
            public static string Task_Copy_Uploading_Progress = "Uploading: {0} %";
            public static string Task_Copy_Upload_Complete = "Upload complete";
            public static string Task_Copy_Downloading = "Downloading backup {0} of {1}";
            public static string Task_Copy_Downloading_Progress = "Downloading: {0} %";
            public static string Task_Copy_Download_Complete = "Backup {0} of {1} downloaded";
            public static string Task_Unzipping = "Restoring backup {0} of {1}";
            public static string Task_Unzipping_Complete = "Backup {0} of {1} restored";
            public static string Task_Unzipping_Progress = "Restoring: {0} %";
            public static string Connection_Try_Establish = "Connecting to the server";
            public static string Connection_Established = "Connected to the server";
            public static string Warning_File_Exists = "File {0} already exists";
            public static string Warning_Waiting_User_Responce = "Waiting for the user's answer";
            public static string Error_Task = "Task failed: {0}";
            public static string Error_Fatal = "Fatal error: {0}";
            public static string Error_Drive_Not_Found = "No drive of the task is present";
            public static string Error_Backup_Not_Found = "Backup {0} was not found";
            public static string Error_Extract_File_From_Backup = "File {0} could not be extracted from backup {1}: {2}";
            public static string Error_Connection = "Could not connect to the server";
            public static string Error_Connection_Retry = "Connection to {0} failed, tries left: {1}";
            public static string Error_WrongLoginPassword = "Wrong login or password";
            public static string Error_File_Locked = "The file is used by another process";
            public static string Error_Upload = "Transfer of {0} failed";
            public static string Error_Upload_Retry = "Upload failed, tries left: {0}";
            public static string Error_Download_Retry = "Download failed, tries left: {0}";
            public static string Email_Sent = "E-mail sent";
            public static string Email_Sent_Error = "E-mail could not be sent: {0}";
            public static string Smart_USB_Task = "Drive inserted, the task runs";
            public static string FileSystemWatcher_Changed = "Files of the task changed, the task runs";
        }
    }
}
