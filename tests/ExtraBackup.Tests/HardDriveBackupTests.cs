/*
 * Backs up local folders to a local destination and opens the resulting zip with Ionic.Zip. The
 * first test checks entry names, AES-256 encryption under the task password, the database rows and
 * the sizes saved on the task. A second run with nothing changed must make no new archive, and
 * after one file changes only that file goes into the next archive. The second test deletes an
 * archive and checks that CheckBackup reports it and puts every file into the next archive.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Ionic.Zip;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;
using NORREMEX.ExtraBackup.Service.Tasks;
using Xunit;

namespace ExtraBackup.Tests
{
    public class HardDriveBackupTests
    {
        /// <summary>
        /// The names are sorted so they compare equal whatever order the archive stores them in.
        /// </summary>
        private static string[] EntryNames(string zip)
        {
            using (ZipFile archive = ZipFile.Read(zip))
                return archive.Entries.Select(e => e.FileName).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void BackUp_ZipsMatchingFilesWithPassword_RecordsThem_ThenTakesOnlyChangedFiles()
        {
            string source1 = TestEnv.NewFolder(), source2 = TestEnv.NewFolder();
            string a = TestEnv.WriteFile(Path.Combine(source1, "a.txt"), "alpha");
            string b = TestEnv.WriteFile(Path.Combine(source1, "sub", "b.txt"), "beta");
            string c = TestEnv.WriteFile(Path.Combine(source2, "c.txt"), "gamma");
            TestEnv.WriteFile(Path.Combine(source2, "d.log"), "left out");
            string destination = Path.Combine(TestEnv.NewFolder(), "backups");
            // The two source folders are joined with CRLF in TaskSourceList.
            Task task = TestEnv.Save(new Task
            {
                TaskSourceList = source1 + "\r\n" + source2,
                TaskCompressPassword = "secret",
                Task_destinationLocalPath = destination
            });
            // The *.txt mask keeps d.log out of the archive.
            task.Filters.Add(new Filter { Mask = "*.txt" });
            task.Save();

            Assert.True(ExecutorBase.GetExecutor(task.ID).BackUP());

            string zip = Assert.Single(Directory.GetFiles(destination));
            // The name is ExtraBackup- followed by a four-digit year, five two-digit groups and
            // -UTC.zip, so it is stamped to the second.
            Assert.Matches(@"ExtraBackup-\d{4}(-\d\d){5}-UTC\.zip$", zip);
            Assert.Equal(new[] { a, b, c }.Select(Zipper.EntryName).OrderBy(n => n), EntryNames(zip));
            using (ZipFile archive = ZipFile.Read(zip))
            {
                Assert.All(archive.Entries, e => Assert.Equal(EncryptionAlgorithm.WinZipAes256, e.Encryption));
                // Extracting with the wrong password must throw BadPasswordException.
                Assert.Throws<BadPasswordException>(() => archive[Zipper.EntryName(a)].ExtractWithPassword(new MemoryStream(), "wrong"));
            }
            long backupID = Assert.Single(DB_BackUpFiles.Get_Available_Task_Backups(task.ID));
            Assert.Equal(zip, DB_BackUpFiles.GetBackUP_ByID(backupID).BackUpFileName);
            Assert.Equal(3, DB_Files.GetBackUpFiles(task.ID).Count);
            Task saved = new Task();
            saved.Load(task.ID);
            Assert.Equal(new FileInfo(zip).Length, saved.BackUpSize);
            // 14 bytes is "alpha" (5) + "beta" (4) + "gamma" (5); the filtered-out d.log is not
            // counted.
            Assert.Equal(14, saved.SourceSize);

            using (EventRecorder recorder = new EventRecorder())
            {
                Assert.True(ExecutorBase.GetExecutor(task.ID).BackUP());
                Assert.Contains(recorder.Events, e => e.Message == Translator.Constant.Task_Real_Nothing_To_Do);
            }
            Assert.Single(Directory.GetFiles(destination));

            // Waits over a second so the rewritten file's write time, and the new archive's name
            // stamped to the second, both differ from the first run's.
            Thread.Sleep(1100);
            File.WriteAllText(c, "gamma 2");
            Assert.True(ExecutorBase.GetExecutor(task.ID).BackUP());
            // The second archive is the only file besides the first one.
            string second = Directory.GetFiles(destination).Single(f => f != zip);
            Assert.Equal(new[] { Zipper.EntryName(c) }, EntryNames(second));
        }

        [Fact]
        public void CheckBackup_MarksAMissingArchiveDeleted_AndTheNextArchiveHoldsAllFiles()
        {
            string source, destination;
            Task task = TestEnv.LocalTask(out source, out destination);
            task.CheckBackup = true;
            task.Save();
            // Makes the first archive; its result is not checked here.
            ExecutorBase.GetExecutor(task.ID).BackUP();
            string first = Assert.Single(Directory.GetFiles(destination));
            File.Delete(first);
            Thread.Sleep(1100);

            using (EventRecorder recorder = new EventRecorder())
            {
                Assert.True(ExecutorBase.GetExecutor(task.ID).BackUP());
                // The warning must name the archive that was deleted.
                Assert.Contains(recorder.Events, e => e.Type == EventType.Warning && e.Message.Contains(first));
            }

            string next = Assert.Single(Directory.GetFiles(destination));
            // Both files of the LocalTask source go into the new archive, not only changed ones,
            // because their earlier backup no longer counts.
            Assert.Equal(2, EntryNames(next).Length);
            long live = Assert.Single(DB_BackUpFiles.Get_Available_Task_Backups(task.ID));
            Assert.Equal(next, DB_BackUpFiles.GetBackUP_ByID(live).BackUpFileName);
        }
    }
}
