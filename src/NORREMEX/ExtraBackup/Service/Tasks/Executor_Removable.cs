/*
 * Runs a hard-drive backup onto a removable drive found at run time. It takes the first ready
 * drive matching the task's letter, label and serial, moves the destination onto that drive's root
 * and then calls the base backup.
 */
using System;
using System.IO;
using System.Linq;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>
    /// Záloha na vyměnitelný disk: jako na pevný disk, jen do Task_destinationLocalPath pod
    /// kořenem připojeného disku, jehož písmeno, jmenovka a sériové číslo odpovídají úloze.
    /// </summary>
    public class Executor_Removable : Executor_HardDrive
    {
        public Executor_Removable(TaskWork task) : base(task)
        {
        }

        protected override bool BackUP_Implementation()
        {
            USBWorker.MyDiskInfo drive = USBWorker.GetDrives().FirstOrDefault(d => d.Matches(Task.Settings));
            if (drive == null)
            {
                OutPut.Write(new NotifyInfo
                {
                    TaskID = Task.TaskID,
                    Event = EBEvents.Error,
                    Type = EventType.Error,
                    Message = Translator.Constant.Error_Drive_Not_Found
                });
                // The error is already logged above; Worker recognizes this message and logs
                // nothing more.
                throw new Exception("DONT_LOG_EXCEPTION");
            }

            string path = Task.Settings.Task_destinationLocalPath;
            // Strips the stored root, so D:\Backup\Daily becomes Backup\Daily, which is then
            // placed under the matched drive, e.g. E:\Backup\Daily.
            path = path.Substring(Path.GetPathRoot(path).Length).TrimStart('\\', '/');
            Task.Settings.Task_destinationLocalPath = Path.Combine(drive.Letter, path);
            return base.BackUP_Implementation();
        }
    }
}
