/*
 * Packs task files into one archive with DotNetZip and extracts single entries back out. Entry
 * names come from EntryName, which gives the file path without its root, so archiving and
 * restoring find the same entry only when both build the name this way. Both directions report
 * progress as Task_Progress events through OutPut.Write. Extraction also advances the shared byte
 * counters in RestoreWorker.
 */
using System.Collections.Generic;
using System.IO;
using Ionic.Zip;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    public static class Zipper
    {
        /// <summary>
        /// Název položky v archivu: cesta souboru bez kořene, takže názvy zůstanou jedinečné.
        /// </summary>
        public static string EntryName(string fileName)
        {
            // For example, C:\Data\a.txt gives Data/a.txt.
            return fileName.Substring(Path.GetPathRoot(fileName).Length).Replace('\\', '/');
        }

        /// <summary>
        /// Zabalí soubory do archivu ZipName a vrátí jeho velikost; průběh hlásí jako události
        /// úlohy.
        /// </summary>
        public static void ZipFiles(List<FileData> files, ZipParameters parameters, long taskID, out long size)
        {
            int lastPercent = 0;
            using (ZipFile zip = new ZipFile())
            {
                // Zip64 is switched on only when the archive or an entry outgrows the classic zip
                // limits.
                zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                zip.Comment = parameters.Comment;
                zip.Password = parameters.Password;
                zip.Encryption = parameters.Encryption;
                foreach (FileData file in files)
                {
                    // The second argument is the folder inside the archive, so the entry ends up
                    // as Data/a.txt, the same name that EntryName gives.
                    zip.AddFile(file.Name, Path.GetDirectoryName(EntryName(file.Name)));
                }
                zip.SaveProgress += (sender, e) =>
                {
                    if (e.EventType != ZipProgressEventType.Saving_AfterWriteEntry)
                        return;
                    // This is the integer percent of entries written, so 3 of 7 gives 42. An event
                    // is sent only when the value changes, at most 100 per archive, and 0 is never
                    // sent.
                    int percent = e.EntriesSaved * 100 / e.EntriesTotal;
                    if (percent == lastPercent)
                        return;
                    lastPercent = percent;
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = taskID,
                        Event = EBEvents.Task_Progress,
                        Type = EventType.Progress,
                        StateComplited = percent,
                        Message = string.Format(Translator.Constant.Task_Zipping_Progress, percent)
                    });
                };
                zip.Save(parameters.ZipName);
            }
            // The size is read from the saved file after the ZipFile has been disposed.
            size = new FileInfo(parameters.ZipName).Length;
        }

        public static void UnZipFiles(string zipFileName, string fileName, string folder, string password, long taskID)
        {
            UnZipFiles(zipFileName, fileName, folder, password, null, taskID);
        }

        /// <summary>
        /// Rozbalí jeden zaznamenaný soubor do složky pod jeho názvem (nebo pod novým názvem)
        /// a přepíše stávající. Soubor se nejdřív rozbalí vedle, takže chyba (např. špatné heslo)
        /// stávající soubor nepoškodí.
        /// </summary>
        public static void UnZipFiles(string zipFileName, string fileName, string folder, string password, string newName, long taskID)
        {
            using (ZipFile zip = ZipFile.Read(zipFileName))
            {
                // The lookup uses the same rootless name that ZipFiles stored; a missing entry is
                // thrown as FileNotFoundException.
                ZipEntry entry = zip[EntryName(fileName)];
                if (entry == null)
                    throw new FileNotFoundException(fileName);

                string target = Path.Combine(folder, string.IsNullOrEmpty(newName) ? Path.GetFileName(fileName) : newName);
                string temp = target + ".extrabackup";
                try
                {
                    using (FileStream stream = File.Create(temp))
                    {
                        if (string.IsNullOrEmpty(password))
                            entry.Extract(stream);
                        else
                            entry.ExtractWithPassword(stream, password);
                    }
                    // The copy overwrites an existing target; the target's modification time is
                    // then set to the entry's.
                    File.Copy(temp, target, true);
                    File.SetLastWriteTime(target, entry.LastModified);
                }
                finally
                {
                    File.Delete(temp);
                }

                // Progress counts uncompressed bytes across the whole restore, so 250 of 1000
                // reports 25.00. With totalBytes at 0 no event is sent, which also avoids dividing
                // by zero.
                RestoreWorker.currentBytes += entry.UncompressedSize;
                if (RestoreWorker.totalBytes > 0)
                {
                    double percent = 100.0 * RestoreWorker.currentBytes / RestoreWorker.totalBytes;
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = taskID,
                        IsRestore = true,
                        Event = EBEvents.Task_Progress,
                        Type = EventType.Progress,
                        StateComplited = percent,
                        Message = string.Format(Translator.Constant.Task_Unzipping_Progress, percent.ToString("0.00"))
                    });
                }
            }
        }
    }
}
