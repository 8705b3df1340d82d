using System;
using System.ComponentModel;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;

namespace NORREMEX.ExtraBackup.Service
{
    public static class OutPut
    {
        private static readonly object sync = new object();

        /// <summary>Každá zapsaná událost; sender je NotifyInfo. Ovládací prvek ji dostane ve svém vlákně.</summary>
        public static event EventHandler LogMessage;

        /// <summary>
        /// Zapíše událost do logu v databázi a na konzoli, pak ji předá tray formuláři a rozhraní.
        /// </summary>
        public static void Write(NotifyInfo info)
        {
            if (info.DateCreated == DateTime.MinValue)
                info.DateCreated = DateTime.Now;

            lock (sync)
            {
                try
                {
                    DB_TaskLogs.Insert(info);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("TasksLogs: " + ex.Message);
                }
                Console.WriteLine("{0:dd.MM.yyyy HH:mm:ss} [{1}] {2}: {3}", info.DateCreated, info.TaskID, info.Event, info.Message);
            }

            EventHandler handlers = LogMessage;
            if (handlers != null)
            {
                // Formulář dostane událost ve svém vlákně, jinak by se jeho bubliny nevykreslily.
                foreach (EventHandler handler in handlers.GetInvocationList())
                {
                    ISynchronizeInvoke control = handler.Target as ISynchronizeInvoke;
                    if (control != null && control.InvokeRequired)
                        control.BeginInvoke(handler, new object[] { info, EventArgs.Empty });
                    else
                        handler(info, EventArgs.Empty);
                }
            }
            ExtraBackUpService.FireEvent(info);
        }
    }
}
