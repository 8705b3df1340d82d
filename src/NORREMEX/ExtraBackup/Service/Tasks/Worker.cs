/*
 * Runs all backups and restores one at a time on a single background thread fed by a shared queue.
 * AddTask and AddRestore append to the list and pulse the monitor. Run waits while the list is
 * empty, then runs the head job. Afterwards it removes that job if it is still at the head, clears
 * CurrentTask and reports AllTaskDone once the queue is empty. The list object is both the data
 * and the lock, and Tasks hands callers a copy.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>
    /// Fronta práce služby: jedno vlákno na pozadí spouští úlohy po jedné.
    /// </summary>
    public static class Worker
    {
        private static readonly List<object> tasks = new List<object>();
        private static Thread thread;

        /// <summary>Čekající práce: ID úlohy pro zálohu, Action pro obnovu.</summary>
        public static List<object> Tasks
        {
            get
            {
                lock (tasks)
                    return new List<object>(tasks);
            }
        }

        /// <summary>Právě běžící úloha (i při obnově); null, když se nic neděje.</summary>
        public static TaskWork CurrentTask { get; internal set; }

        /// <summary>Zařadí zálohu úlohy; úloha, která už čeká, se znovu nezařadí.</summary>
        public static void AddTask(long taskID)
        {
            lock (tasks)
            {
                // Contains compares boxed longs by value, so a second request for a waiting ID is
                // caught. Restores are never checked for duplicates.
                if (tasks.Contains(taskID))
                    return;
                tasks.Add(taskID);
                Monitor.Pulse(tasks);
            }
        }

        internal static void AddRestore(Action restore)
        {
            lock (tasks)
            {
                tasks.Add(restore);
                Monitor.Pulse(tasks);
            }
        }

        public static void Start()
        {
            lock (tasks)
            {
                // A second Start is ignored, so only one thread ever consumes the queue.
                if (thread != null)
                    return;
                thread = new Thread(Run) { IsBackground = true, Name = "Worker" };
                thread.Start();
            }
        }

        private static void Run()
        {
            while (true)
            {
                object job;
                lock (tasks)
                {
                    while (tasks.Count == 0)
                        Monitor.Wait(tasks);
                    job = tasks[0];
                }
                RunJob(job);

                bool allDone;
                // The == test compares references. A backup whose ID was queued again while it ran
                // is a new box, so it stays in the queue.
                lock (tasks)
                {
                    // Záloha je z fronty odebrána už při startu, obnova až po doběhnutí.
                    if (tasks.Count > 0 && tasks[0] == job)
                        tasks.RemoveAt(0);
                    CurrentTask = null;
                    allDone = tasks.Count == 0;
                }
                // AllTaskDone goes out whenever the queue drains, including after a failed job.
                if (allDone)
                    Write(0, false, EBEvents.AllTaskDone, EventType.Normal, Translator.Constant.Task_All_Done);
            }
        }

        private static void RunJob(object job)
        {
            Action restore = job as Action;
            // Any job that is not an Action is unboxed as a long. Restores report task ID 0.
            long taskID = restore == null ? (long)job : 0;
            try
            {
                Write(taskID, restore != null, EBEvents.TaskRun, EventType.Normal,
                    restore != null ? Translator.Constant.Task_Restore_Run : Translator.Constant.Task_Run);
                if (restore != null)
                {
                    restore();
                }
                else
                {
                    // If creating the executor throws, the ID is still at the head, and Run
                    // removes it afterwards.
                    ExecutorBase executor = ExecutorBase.GetExecutor(taskID);
                    // Úloha se nastaví dřív, než opustí frontu, takže služba mezi tím neskončí.
                    CurrentTask = executor.Task;
                    // Once the ID is removed, AddTask accepts it again, so a change during the
                    // backup queues one more run.
                    lock (tasks)
                        tasks.RemoveAt(0);
                    executor.BackUP();
                }
                Write(taskID, restore != null, EBEvents.SingleTaskDone, EventType.Normal, Translator.Constant.Task_Done);
            }
            catch (Exception ex)
            {
                // This marker lets code that has already reported its own error, such as the
                // removable-drive executor, skip this generic entry.
                if (ex.Message != "DONT_LOG_EXCEPTION")
                {
                    OutPut.Write(new NotifyInfo
                    {
                        TaskID = taskID,
                        IsRestore = restore != null,
                        Event = EBEvents.Error,
                        Type = EventType.Error,
                        Message = string.Format(Translator.Constant.Error_Task, ex.Message),
                        ExceptionDescription = ex.ToString()
                    });
                }
            }
        }

        private static void Write(long taskID, bool isRestore, EBEvents ebEvent, EventType type, string message)
        {
            OutPut.Write(new NotifyInfo { TaskID = taskID, IsRestore = isRestore, Event = ebEvent, Type = type, Message = message });
        }
    }
}
