/*
 * Tests tasks whose destination is removable media, matched by DR_VolumeLetter. One test feeds
 * USBWorker.Poll a drive list, then the same list with an added drive, and waits for the Worker to
 * queue and run only the task that names that drive. The other test runs BackUP directly, once
 * with a drive path that exists ("/") and once with one that does not.
 */
using System;
using System.IO;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service;
using NORREMEX.ExtraBackup.Service.DataBase;
using NORREMEX.ExtraBackup.Service.Tasks;
using Xunit;

namespace ExtraBackup.Tests
{
    public class RemovableTests
    {
        private static Task RemovableTask(string letter, string destination)
        {
            // The source is the single file a.txt in a new folder; TaskSourceList holds that
            // file's path.
            return TestEnv.Save(new Task
            {
                TaskSourceList = TestEnv.WriteFile(Path.Combine(TestEnv.NewFolder(), "a.txt"), "alpha"),
                Task_destination = Task.DestinationVariant.RemovableMedia,
                Task_destinationLocalPath = destination,
                DR_VolumeLetter = letter
            });
        }

        [Fact]
        public void ADriveAppearingBetweenPolls_QueuesTheTaskThatNamesIt_AndNoOther()
        {
            Assert.NotNull(TestEnv.Tray);
            // The GUID makes the drive path unique, so no other task or mounted drive shares it.
            string letter = "/media/eb-" + Guid.NewGuid().ToString("N");
            Task match = RemovableTask(letter, "backup");
            Task other = RemovableTask("/media/other", "backup");
            Worker.Start();
            var drives = USBWorker.GetDrives();
            // The first poll with the current drives sets the baseline, so only a drive added
            // after it counts as appearing.
            USBWorker.Poll(drives);

            using (EventRecorder recorder = new EventRecorder())
            {
                drives.Add(new USBWorker.MyDiskInfo { Letter = letter, Label = letter, SerialNumber = "" });
                USBWorker.Poll(drives);

                // The matching task must be both queued (SmartTaskRun) and run (TaskRun); the
                // other task must get no events at all.
                Assert.NotNull(recorder.WaitFor(e => e.TaskID == match.ID && e.Event == EBEvents.SmartTaskRun));
                Assert.NotNull(recorder.WaitFor(e => e.TaskID == match.ID && e.Event == EBEvents.TaskRun));
                Assert.DoesNotContain(recorder.Events, e => e.TaskID == other.ID);
            }
        }

        [Theory]
        [InlineData("/", true)]
        [InlineData("/no/such/drive", false)]
        public void BackUp_GoesUnderTheRootOfTheMatchingDrive_AndFailsWithoutOne(string letter, bool present)
        {
            // The destination is absolute. Under the drive "/" it stays the same path, so the
            // check at the end can look there.
            string destination = Path.Combine(TestEnv.NewFolder(), "usb");
            Task task = RemovableTask(letter, destination);

            using (EventRecorder recorder = new EventRecorder())
            {
                if (present)
                {
                    Assert.True(ExecutorBase.GetExecutor(task.ID).BackUP());
                }
                else
                {
                    // A missing drive throws with the DONT_LOG_EXCEPTION message and also sends an
                    // Error event with the drive-not-found text.
                    Assert.Equal("DONT_LOG_EXCEPTION", Assert.ThrowsAny<Exception>(() => ExecutorBase.GetExecutor(task.ID).BackUP()).Message);
                    Assert.Contains(recorder.Events, e => e.Event == EBEvents.Error && e.Message == Translator.Constant.Error_Drive_Not_Found);
                }
            }
            // The folder may not exist when the drive is missing, so its absence counts as no
            // files.
            Assert.Equal(present ? 1 : 0, Directory.Exists(destination) ? Directory.GetFiles(destination).Length : 0);
            Assert.Equal(present ? 1 : 0, DB_BackUpFiles.Get_Available_Task_Backups(task.ID).Count);
        }
    }
}
