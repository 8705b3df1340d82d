/*
 * Checks the database layer end to end. Init must put the bundled database file in place and
 * record its version in the registry. Rows written through DB_BackUpFiles and DB_Files must read
 * back unchanged, and long settings must be split over two columns and joined again.
 * GetLastWriteTime must take the newest time among the given backups, and a backup marked deleted
 * must drop out of Get_Available_Task_Backups. Each test makes its own task, and every lookup is
 * filtered by that task's ID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;
using NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters;
using Xunit;

namespace ExtraBackup.Tests
{
    public class DataBaseTests
    {
        /// <summary>
        /// Saves an empty task through TestEnv and returns its ID. Because each test gets a fresh
        /// ID, the Single and list-equality checks see only that test's rows.
        /// </summary>
        private static long NewTaskID()
        {
            return TestEnv.Save(new Task()).ID;
        }

        [Fact]
        public void Init_PutsTheBundledDatabaseInPlace_AndTheAdaptersReadBackWhatTheyWrite()
        {
            long taskID = NewTaskID();
            DB_Util.Init();
            Assert.True(File.Exists(Path.Combine(Util.GetApplicationDataPath(), "FilesDataBase.sdf")));
            // OpenSubKey returns null when Init made no such key, so a missing key fails on the
            // next line with a NullReferenceException rather than an assertion message.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Settings.myRegKey + @"\Database\"))
                Assert.Equal("1.2", key.GetValue("Version"));

            // Insert returns the ID of the new backup row, and InsertFiles uses that ID to tie the
            // file rows to this backup.
            long backupID = DB_BackUpFiles.Insert("/backups/x.zip", taskID, "<Task />");
            FileData written = new FileData { Name = "/data/a.txt", FileSize = 5, LastWriteTime = new DateTime(2024, 5, 6, 7, 8, 9) };
            DB_Files.InsertFiles(new List<FileData> { written }, taskID, backupID);

            DB_BackUpFiles.BackUpInfo backup = DB_BackUpFiles.GetBackUP_ByID(backupID);
            Assert.Equal("/backups/x.zip", backup.BackUpFileName);
            Assert.Equal("<Task />", backup.BackUpFileSettings);
            Assert.Equal(taskID, backup.TaskID);
            Assert.Equal(new List<long> { backupID }, DB_BackUpFiles.Get_Available_Task_Backups(taskID));

            // Assert.Single returns the one file row and fails if the task has none or several.
            FileData file = Assert.Single(DB_Files.GetBackUpFiles(taskID));
            Assert.Equal(written.Name, file.Name);
            Assert.Equal(written.FileSize, file.FileSize);
            Assert.Equal(written.LastWriteTime, file.LastWriteTime);
            // The file row must point back to its backup through BackUPFileID.
            Assert.Equal(backupID, DB_Files.GetFileInfo(file.ID).BackUPFileID);
        }

        [Fact]
        public void Settings_AreSplitAt3000Characters_AndJoinedBackByGetBackUpByID()
        {
            long taskID = NewTaskID();
            // The value is 3500 characters: 3000 'a' followed by 500 'b'. It should be stored as
            // the 3000 'a' in Settings and the remaining 500 'b' in Settings2, which the adapter
            // checks below read directly from the rows.
            string longSettings = new string('a', 3000) + new string('b', 500);
            long longID = DB_BackUpFiles.Insert("long.zip", taskID, longSettings);
            long shortID = DB_BackUpFiles.Insert("short.zip", taskID, "short");

            Assert.Equal(longSettings, DB_BackUpFiles.GetBackUP_ByID(longID).BackUpFileSettings);
            using (BackUpFilesTableAdapter adapter = new BackUpFilesTableAdapter(true))
            {
                FilesDataBaseDataSet.BackUpFilesRow longRow = adapter.GetDataByID(longID)[0];
                Assert.Equal(new string('a', 3000), longRow.Settings);
                Assert.Equal(new string('b', 500), longRow.Settings2);
                // A value of 3000 characters or fewer leaves Settings2 as an empty string, not
                // null.
                Assert.Equal("", adapter.GetDataByID(shortID)[0].Settings2);
            }
        }

        [Fact]
        public void GetLastWriteTime_IsTheNewestAmongTheGivenLiveBackupsOnly()
        {
            long taskID = NewTaskID();
            long older = DB_BackUpFiles.Insert("1.zip", taskID, "");
            long newer = DB_BackUpFiles.Insert("2.zip", taskID, "");
            // The two write times are 100 and 200 ticks. GetLastWriteTime is compared with 100L
            // and 200L, so its result is a tick count.
            DB_Files.InsertFiles(new List<FileData> { new FileData { Name = "/f.txt", LastWriteTime = new DateTime(100) } }, taskID, older);
            DB_Files.InsertFiles(new List<FileData> { new FileData { Name = "/f.txt", LastWriteTime = new DateTime(200) } }, taskID, newer);

            Assert.Equal(200L, DB_Files.GetLastWriteTime("/f.txt", taskID, new List<long> { older, newer }));
            Assert.Equal(100L, DB_Files.GetLastWriteTime("/f.txt", taskID, new List<long> { older }));
            // An empty list of backup IDs gives null, not zero.
            Assert.Null(DB_Files.GetLastWriteTime("/f.txt", taskID, new List<long>()));

            // Marks the newer backup deleted directly through the adapter.
            // Get_Available_Task_Backups then gives only the older one, so the newest time falls
            // back to 100.
            using (BackUpFilesTableAdapter adapter = new BackUpFilesTableAdapter(true))
                adapter.UpdateDeleted(true, newer);
            Assert.Equal(new List<long> { older }, DB_BackUpFiles.Get_Available_Task_Backups(taskID));
            Assert.Equal(100L, DB_Files.GetLastWriteTime("/f.txt", taskID, DB_BackUpFiles.Get_Available_Task_Backups(taskID)));
        }
    }
}
