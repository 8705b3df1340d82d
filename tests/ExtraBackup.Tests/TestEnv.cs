using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service;
using NORREMEX.ExtraBackup.Service.DataBase;
using WindowsFormsApplication1;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExtraBackup.Tests
{
    /// <summary>The bundled database in place, fresh task IDs and folders for each test.</summary>
    static class TestEnv
    {
        private static long nextID = DateTime.Now.Ticks % 1000000000;
        private static readonly Lazy<frmExtra> tray = new Lazy<frmExtra>(() => new frmExtra());

        static TestEnv()
        {
            // The test host's application base lacks the trailing separator that the program's own
            // has, and DB_Util appends "DataBase\" to it.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            if (!setup.ApplicationBase.EndsWith("/"))
                setup.ApplicationBase += "/";
            DB_Util.Init();
        }

        /// <summary>The tray form, subscribed to the service's events, drives and folder changes.</summary>
        public static frmExtra Tray
        {
            get { return tray.Value; }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "eb-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Gives the task a new ID and saves it in the Tasks folder.</summary>
        public static Task Save(Task task)
        {
            task.ID = Interlocked.Increment(ref nextID);
            task.Save();
            return task;
        }

        /// <summary>A task over one source folder holding a.txt and sub/b.txt.</summary>
        public static Task LocalTask(out string source, out string destination)
        {
            source = NewFolder();
            WriteFile(Path.Combine(source, "a.txt"), "alpha");
            WriteFile(Path.Combine(source, "sub", "b.txt"), "beta");
            destination = Path.Combine(NewFolder(), "backups");
            return Save(new Task { TaskSourceList = source, Task_destinationLocalPath = destination });
        }
    }

    /// <summary>Records every event written through OutPut while it lives.</summary>
    sealed class EventRecorder : IDisposable
    {
        private readonly List<NotifyInfo> events = new List<NotifyInfo>();

        public EventRecorder()
        {
            OutPut.LogMessage += Record;
        }

        public List<NotifyInfo> Events
        {
            get { lock (events) return events.ToList(); }
        }

        private void Record(object sender, EventArgs e)
        {
            lock (events)
            {
                events.Add((NotifyInfo)sender);
                Monitor.PulseAll(events);
            }
        }

        public NotifyInfo WaitFor(Func<NotifyInfo, bool> match, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            lock (events)
            {
                while (true)
                {
                    NotifyInfo found = events.FirstOrDefault(match);
                    if (found != null || DateTime.Now > end)
                        return found;
                    Monitor.Wait(events, 200);
                }
            }
        }

        public void Dispose()
        {
            OutPut.LogMessage -= Record;
        }
    }
}
