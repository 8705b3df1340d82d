/*
 * Runs the SQL for the backup table, the file table and the task log over SQL Server Compact. Each
 * adapter owns one connection built from DB_Util.DB_ConnectionString for its whole lifetime and
 * must be disposed to release it. Commands are built by Command, which opens the connection on
 * first use when the constructor did not, and binds values by position to @p0, @p1 and so on.
 */
using System;
using System.Data;
using System.Data.SqlServerCe;

namespace NORREMEX.ExtraBackup.Service.DataBase.FilesDataBaseDataSetTableAdapters
{
    /// <summary>
    /// Spojení s databází po dobu života adaptéru; příkazy berou hodnoty jako parametry @p0, @p1...
    /// </summary>
    public abstract class TableAdapterBase : IDisposable
    {
        private readonly SqlCeConnection connection;

        protected TableAdapterBase(bool openConnection)
        {
            connection = new SqlCeConnection(DB_Util.DB_ConnectionString);
            if (openConnection)
                connection.Open();
        }

        protected SqlCeCommand Command(string sql, params object[] values)
        {
            // This lets an adapter built with openConnection false still work. The connection then
            // stays open until Dispose.
            if (connection.State != ConnectionState.Open)
                connection.Open();
            SqlCeCommand command = new SqlCeCommand(sql, connection);
            // Value i binds to @pi, so the values must follow the numbering in the SQL text, not
            // the column order of the table. In BackUpFilesTableAdapter.Insert, for example,
            // settings2 is @p4.
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        /// <summary>
        /// Returns the number of affected rows, for example 1 for a single insert.
        /// </summary>
        protected int Execute(string sql, params object[] values)
        {
            using (SqlCeCommand command = Command(sql, values))
                return command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the table it was given, so the GetDataBy methods can create and fill a table in
        /// one expression. Rows are added to whatever the table already holds.
        /// </summary>
        protected T Fill<T>(T table, string sql, params object[] values) where T : DataTable
        {
            using (SqlCeCommand command = Command(sql, values))
                new SqlCeDataAdapter(command).Fill(table);
            return table;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public class BackUpFilesTableAdapter : TableAdapterBase
    {
        private const string Select = "SELECT ID, Name, TaskID, Settings, Settings2, DateCreated, IsDeleted FROM BackUpFiles ";

        public BackUpFilesTableAdapter(bool openConnection) : base(openConnection)
        {
        }

        public void FillByTaskID(FilesDataBaseDataSet.BackUpFilesDataTable table, long taskID)
        {
            Fill(table, Select + "WHERE TaskID = @p0 ORDER BY ID", taskID);
        }

        public FilesDataBaseDataSet.BackUpFilesDataTable GetDataByID(long id)
        {
            return Fill(new FilesDataBaseDataSet.BackUpFilesDataTable(), Select + "WHERE ID = @p0", id);
        }

        public int Insert(string name, long taskID, string settings, DateTime dateCreated, string settings2, bool isDeleted)
        {
            return Execute("INSERT INTO BackUpFiles (Name, TaskID, Settings, DateCreated, Settings2, IsDeleted) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                name, taskID, settings, dateCreated, settings2, isDeleted);
        }

        /// <summary>ID řádku naposledy vloženého tímto adaptérem.</summary>
        public long? InsertedID()
        {
            // In SQL Server Compact, @@IDENTITY is tied to the connection, so it must run on the
            // same adapter right after Insert.
            using (SqlCeCommand command = Command("SELECT @@IDENTITY"))
            {
                object id = command.ExecuteScalar();
                // When the database returns no identity the result is null. Otherwise
                // Convert.ToInt64 accepts whichever numeric type the provider returns.
                return id == null || id == DBNull.Value ? (long?)null : Convert.ToInt64(id);
            }
        }

        public int UpdateDeleted(bool isDeleted, long id)
        {
            return Execute("UPDATE BackUpFiles SET IsDeleted = @p0 WHERE ID = @p1", isDeleted, id);
        }
    }

    public class FilesTableAdapter : TableAdapterBase
    {
        private const string Select = "SELECT ID, FileName, TaskID, BackUpFileID, FileSize, DateModify FROM Files ";

        public FilesTableAdapter(bool openConnection) : base(openConnection)
        {
        }

        public int Insert(string fileName, long taskID, long backUpFileID, long fileSize, long dateModify)
        {
            return Execute("INSERT INTO Files (FileName, TaskID, BackUpFileID, FileSize, DateModify) VALUES (@p0, @p1, @p2, @p3, @p4)",
                fileName, taskID, backUpFileID, fileSize, dateModify);
        }

        public FilesDataBaseDataSet.FilesDataTable GetDataByFileName(string fileName, long taskID)
        {
            // Returns every row with this name within the one task, since the same name can appear
            // in several rows.
            return Fill(new FilesDataBaseDataSet.FilesDataTable(), Select + "WHERE FileName = @p0 AND TaskID = @p1", fileName, taskID);
        }

        public void FillByTask(FilesDataBaseDataSet.FilesDataTable table, long taskID)
        {
            Fill(table, Select + "WHERE TaskID = @p0 ORDER BY ID", taskID);
        }

        public FilesDataBaseDataSet.FilesDataTable GetDataByID(long id)
        {
            return Fill(new FilesDataBaseDataSet.FilesDataTable(), Select + "WHERE ID = @p0", id);
        }
    }

    public class TasksLogsTableAdapter : TableAdapterBase
    {
        public TasksLogsTableAdapter(bool openConnection) : base(openConnection)
        {
        }

        public int Insert(long taskID, DateTime dateCreated, int eventType, string message)
        {
            // The Event column stores eventType exactly as given.
            return Execute("INSERT INTO TasksLogs (TaskID, DateCreated, Event, Message) VALUES (@p0, @p1, @p2, @p3)",
                taskID, dateCreated, eventType, message);
        }
    }
}
