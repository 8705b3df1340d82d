/*
 * Tests restoring files, both through ExtraBackUpService.Restore, which the started Worker carries
 * out, and directly through RestoreWorker.Restore. For the direct calls, AnsweringClient
 * subscribes to the service, records each overwrite or not-found prompt and replies at once with a
 * fixed response. The theories set up existing target files or a moved archive and check, for each
 * answer, how many prompts came and which files ended up in the target folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service;
using NORREMEX.ExtraBackup.Service.DataBase;
using NORREMEX.ExtraBackup.Service.Tasks;
using Xunit;

namespace ExtraBackup.Tests
{
    /// <summary>An interface subscribed to the service that answers its prompts with given answers.</summary>
    sealed class AnsweringClient : IExtraBackUpClient, IDisposable
    {
        /// <summary>
        /// Subscribes in the constructor and unsubscribes in Dispose, so the tests hold it in a
        /// using block so that it stops answering when the test ends.
        /// </summary>
        private readonly ExtraBackUpService service = new ExtraBackUpService();
        public readonly List<OverwriteRequest> OverwriteRequests = new List<OverwriteRequest>();
        public readonly List<NotFoundRequest> NotFoundRequests = new List<NotFoundRequest>();
        public OverwriteResponse OverwriteAnswer;
        public NotFoundResponce NotFoundAnswer;

        public AnsweringClient()
        {
            service.Subscribe(this);
        }

        public void OnOverwrite(OverwriteRequest request)
        {
            OverwriteRequests.Add(request);
            // Every prompt gets the same preset answer, passed on as it is, even when it was left
            // null.
            service.SetOverwriteStatus(OverwriteAnswer);
        }

        public void OnNotFound(NotFoundRequest request)
        {
            NotFoundRequests.Add(request);
            service.SetNotFoundStatus(NotFoundAnswer);
        }

        public void OnEvent(NotifyInfo info) { }
        public void OnAbout() { }
        public void OnFTPPassword(string server) { }

        public void Dispose()
        {
            service.Unsubscribe(this);
        }
    }

    public class RestoreTests
    {
        /// <summary>One backup of a.txt, b.txt and c.txt ("new a"...), file IDs in name order.</summary>
        private static List<long> BackUpThreeFiles(out Task task)
        {
            string source = TestEnv.NewFolder();
            foreach (string name in new[] { "a", "b", "c" })
                TestEnv.WriteFile(Path.Combine(source, name + ".txt"), "new " + name);
            task = TestEnv.Save(new Task { TaskSourceList = source, Task_destinationLocalPath = TestEnv.NewFolder() });
            ExecutorBase.GetExecutor(task.ID).BackUP();
            // Sorted by name, the IDs are a, b and c at indexes 0, 1 and 2. Each file holds "new "
            // plus its name, so a.txt is 5 bytes.
            return DB_Files.GetBackUpFiles(task.ID).OrderBy(f => f.Name).Select(f => f.ID).ToList();
        }

        [Fact]
        public void Restore_ThroughTheService_BringsBackTheNewestContentOfEveryBackup()
        {
            string source, destination;
            Task task = TestEnv.LocalTask(out source, out destination);
            task.TaskCompressPassword = "secret";
            task.Save();
            ExecutorBase.GetExecutor(task.ID).BackUP();
            // Waits over a second so the change to a.txt is seen as newer and goes into a second
            // archive.
            Thread.Sleep(1100);
            File.WriteAllText(Path.Combine(source, "a.txt"), "alpha 2");
            ExecutorBase.GetExecutor(task.ID).BackUP();
            string target = TestEnv.NewFolder();

            Worker.Start();
            using (EventRecorder recorder = new EventRecorder())
            {
                ExtraBackUpService service = new ExtraBackUpService();
                // Passes every recorded file of both backups, with overwrite on.
                service.Restore(service.GetBackUpFiles(task.ID).Select(f => f.ID).ToList(), target, true);

                Assert.NotNull(recorder.WaitFor(e => e.IsRestore && e.Event == EBEvents.SingleTaskDone));
                // Cuts the 6 characters starting one before " of ", for example "1 of 2", so two
                // archives must be unzipped in turn. This cut works only for single-digit counts.
                Assert.Equal(new[] { "1 of 2", "2 of 2" }, recorder.Events.Where(e => e.Event == EBEvents.Restore_Unziped)
                    .Select(e => e.Message.Substring(e.Message.IndexOf(" of ") - 1, 6)));
            }
            // a.txt must come from the newer archive; b.txt is only in the first one.
            Assert.Equal("alpha 2", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "b.txt")));
        }

        /// <summary>
        /// Skip, OverWrite and Rename prompt for both a.txt and c.txt (2 prompts). SkipAll and
        /// OverWriteAll apply their one answer to the rest (1 prompt). Cancel stops at a.txt, so
        /// b.txt is never written.
        /// </summary>
        [Theory]
        [InlineData(UnZipWaitStatus.Skip, 2, "old", "old")]
        [InlineData(UnZipWaitStatus.OverWrite, 2, "new a", "new c")]
        [InlineData(UnZipWaitStatus.SkipAll, 1, "old", "old")]
        [InlineData(UnZipWaitStatus.OverWriteAll, 1, "new a", "new c")]
        [InlineData(UnZipWaitStatus.Rename, 2, "old", "old")]
        [InlineData(UnZipWaitStatus.Cancel, 1, "old", "old")]
        public void WithOverwriteOff_MissingFilesAreWritten_AndEachExistingOneFollowsTheAnswer(UnZipWaitStatus answer, int prompts, string a, string c)
        {
            Task task;
            List<long> fileIDs = BackUpThreeFiles(out task);
            string target = TestEnv.NewFolder();
            TestEnv.WriteFile(Path.Combine(target, "a.txt"), "old");
            TestEnv.WriteFile(Path.Combine(target, "c.txt"), "old");

            using (AnsweringClient client = new AnsweringClient { OverwriteAnswer = new OverwriteResponse { Status = answer, NewZipFileName = answer == UnZipWaitStatus.Rename ? "renamed.txt" : null } })
            {
                // Runs synchronously; each prompt is answered inside AnsweringClient's callback
                // before the restore goes on.
                RestoreWorker.Restore(fileIDs, target, false);

                Assert.Equal(prompts, client.OverwriteRequests.Count);
                Assert.EndsWith("a.txt", client.OverwriteRequests[0].FileName);
                // 5 is the length of "new a".
                Assert.Equal(5, client.OverwriteRequests[0].FileSize);
            }
            Assert.Equal(a, File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal(c, File.ReadAllText(Path.Combine(target, "c.txt")));
            Assert.Equal(answer != UnZipWaitStatus.Cancel, File.Exists(Path.Combine(target, "b.txt")));
            Assert.Equal(answer == UnZipWaitStatus.Rename, File.Exists(Path.Combine(target, "renamed.txt")));
        }

        [Theory]
        [InlineData(NotFoundWaitStatus.NewName, true)]
        [InlineData(NotFoundWaitStatus.Skip, false)]
        [InlineData(NotFoundWaitStatus.Cancel, false)]
        public void AMovedArchive_IsAskedFor_AndTheAnswerDecidesWhereItIsRestoredFrom(NotFoundWaitStatus answer, bool restored)
        {
            Task task;
            List<long> fileIDs = BackUpThreeFiles(out task);
            string archive = Directory.GetFiles(task.Task_destinationLocalPath).Single();
            string moved = Path.Combine(TestEnv.NewFolder(), "moved.zip");
            // Moving the archive makes the path recorded in the database point to nothing.
            File.Move(archive, moved);
            string target = TestEnv.NewFolder();

            using (AnsweringClient client = new AnsweringClient { NotFoundAnswer = new NotFoundResponce { Status = answer, NewFileName = moved } })
            {
                RestoreWorker.Restore(fileIDs, target, true);

                // The three files share one archive, and Single expects exactly one prompt for it,
                // naming the recorded path and the task.
                NotFoundRequest request = Assert.Single(client.NotFoundRequests);
                Assert.Equal(archive, request.FileName);
                Assert.Equal(task.ID, request.TaskID);
            }
            // NewName restores all three files from the moved archive; Skip and Cancel leave the
            // target empty.
            Assert.Equal(restored ? 3 : 0, Directory.GetFiles(target).Length);
        }
    }
}
