using NORREMEX.ExtraBackup.Common;

using NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters;

namespace NORREMEX.ExtraBackup.Service.DataBase
{
    internal static class DB_TaskLogs
    {
        /// <summary>Vloží informace do databáze - přidá jednu položku do logu</summary>
        public static void Insert(NotifyInfo NI)
        {
            /* Insert do databáze */
            using (TasksLogsTableAdapter AP = new TasksLogsTableAdapter(true))
            {
                // The event is stored as its integer value, so reordering or renumbering the enum
                // changes how stored entries are read.
                AP.Insert(NI.TaskID, NI.DateCreated, (int)NI.Event, NI.Message);
            }
        }
    }
}
