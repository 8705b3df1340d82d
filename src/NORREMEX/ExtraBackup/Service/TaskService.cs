/*
 * Loads backup tasks from the XML files in Task.TasksPath and offers filtered lists of them. Each
 * call reads the folder again, so the result reflects the files as they are at that moment.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service
{
    public static class TaskService
    {
        /// <summary>Všechny úlohy ze složky Tasks.</summary>
        public static List<Task> GetTasks()
        {
            List<Task> tasks = new List<Task>();
            if (!Directory.Exists(Task.TasksPath))
                return tasks;

            foreach (string file in Directory.GetFiles(Task.TasksPath, "*.xml"))
            {
                long id;
                Task task = new Task();
                // Only files named by a number, such as 42.xml, that Task.Load accepts become
                // tasks; other files are skipped without notice.
                if (long.TryParse(Path.GetFileNameWithoutExtension(file), out id) && task.Load(id))
                    tasks.Add(task);
            }
            return tasks;
        }

        public static List<Task> GetRemovableTasks()
        {
            return GetTasks().Where(t => t.Task_destination == Task.DestinationVariant.RemovableMedia).ToList();
        }

        public static List<Task> GetFileSystemWatcherTasks()
        {
            return GetTasks().Where(t => t.CheckFileSystemWatcher).ToList();
        }
    }
}
