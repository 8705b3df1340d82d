/*
 * Defines in-memory tables that mirror two database tables, backups and the files they contain.
 * Each table creates its own row class, so when the adapters fill it, every row exposes typed
 * properties that read columns by name. A table's columns are fixed in its constructor and must
 * carry the same names as the SELECT lists in the adapters.
 */
using System;
using System.Data;

namespace NORREMEX.ExtraBackup.Service.DataBase
{
    /// <summary>
    /// Typová data databáze FilesDataBase.sdf: zálohy (BackUpFiles) a jejich soubory (Files).
    /// </summary>
    public class FilesDataBaseDataSet : DataSet
    {
        public abstract class TypedTable<TRow> : DataTable where TRow : DataRow
        {
            /// <summary>
            /// columns alternates a name and a type: ("ID", typeof(long), "Name", typeof(string))
            /// gives two columns. An odd count reads past the end of the array, and an element of
            /// the wrong kind fails its cast.
            /// </summary>
            protected TypedTable(string tableName, params object[] columns) : base(tableName)
            {
                for (int i = 0; i < columns.Length; i += 2)
                    Columns.Add((string)columns[i], (Type)columns[i + 1]);
            }

            public int Count
            {
                get { return Rows.Count; }
            }

            /// <summary>
            /// Valid indexes run from 0 to Count - 1. The cast to TRow holds because of GetRowType
            /// and the subclasses' NewRowFromBuilder.
            /// </summary>
            public TRow this[int index]
            {
                get { return (TRow)Rows[index]; }
            }

            /// <summary>
            /// Together with NewRowFromBuilder, this makes every row the table creates an instance
            /// of TRow, including rows added by a data adapter's Fill.
            /// </summary>
            protected override Type GetRowType()
            {
                return typeof(TRow);
            }
        }

        public class BackUpFilesDataTable : TypedTable<BackUpFilesRow>
        {
            public BackUpFilesDataTable() : base("BackUpFiles", "ID", typeof(long), "Name", typeof(string), "TaskID", typeof(long),
                "Settings", typeof(string), "Settings2", typeof(string), "DateCreated", typeof(DateTime), "IsDeleted", typeof(bool))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new BackUpFilesRow(builder);
            }
        }

        public class BackUpFilesRow : DataRow
        {
            internal BackUpFilesRow(DataRowBuilder builder) : base(builder)
            {
            }

            /// <summary>
            /// The value-type getters cast directly, so a DBNull column throws
            /// InvalidCastException. The string getters use as and return null instead.
            /// </summary>
            public long ID { get { return (long)this["ID"]; } }
            public string Name { get { return this["Name"] as string; } }
            public long TaskID { get { return (long)this["TaskID"]; } }
            public string Settings { get { return this["Settings"] as string; } }
            public string Settings2 { get { return this["Settings2"] as string; } }
            public DateTime DateCreated { get { return (DateTime)this["DateCreated"]; } }
            public bool IsDeleted { get { return (bool)this["IsDeleted"]; } }
        }

        public class FilesDataTable : TypedTable<FilesRow>
        {
            /// <summary>
            /// DateModify is stored as a long of ticks, not as a DateTime, so it must be converted
            /// when it is compared with file times.
            /// </summary>
            public FilesDataTable() : base("Files", "ID", typeof(long), "FileName", typeof(string), "TaskID", typeof(long),
                "BackUpFileID", typeof(long), "FileSize", typeof(long), "DateModify", typeof(long))
            {
            }

            protected override DataRow NewRowFromBuilder(DataRowBuilder builder)
            {
                return new FilesRow(builder);
            }
        }

        public class FilesRow : DataRow
        {
            internal FilesRow(DataRowBuilder builder) : base(builder)
            {
            }

            public long ID { get { return (long)this["ID"]; } }
            public string FileName { get { return this["FileName"] as string; } }
            public long BackUpFileID { get { return (long)this["BackUpFileID"]; } }
            public long FileSize { get { return (long)this["FileSize"]; } }
            /// <summary>Čas zápisu souboru v ticks.</summary>
            public long DateModify { get { return (long)this["DateModify"]; } }
        }
    }
}
