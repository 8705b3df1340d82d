using System;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;

namespace NORREMEX.ExtraBackup.Service
{
    public static class OutPut
    {
        private static readonly object sync = new object();

        /// <summary>Každá zapsaná událost; sender je NotifyInfo.</summary>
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

            LogMessage?.Invoke(info, EventArgs.Empty);
            ExtraBackUpService.FireEvent(info);
        }
    }
}
