using System;
using System.IO;
using System.Data.SqlServerCe;
using Microsoft.Win32;
using NORREMEX.ExtraBackup.Common;
using System.Windows.Forms;

namespace NORREMEX.ExtraBackup.Service.DataBase
{
    internal static class DB_Util
    {
        /// <summary>
        /// Název databáze
        /// </summary>
        private const string DB_FileName = "FilesDataBase.sdf";

        /// <summary>
        /// Verze databáze (při jiné verzi databáze se provede update)
        /// </summary>
        private const string DB_Version = "1.2";

        public static readonly string DB_ConnectionString;
        private static string ConnectionString_Path;

        /// <summary>
        /// Metoda nastaví cestu k připojovacímu řetezci a připojovací řetězec
        /// </summary>
        static DB_Util()
        {
            DB_ConnectionString = "";
            ConnectionString_Path = "";

            /* Připojovací string */
            string appdataPath = Util.GetApplicationDataPath();
            // The database file lives in the application data folder, and the connection string
            // points at that file.
            ConnectionString_Path = appdataPath + Path.DirectorySeparatorChar + DB_FileName;
            DB_ConnectionString = "Data Source=" + ConnectionString_Path;
        }

        /// <summary>
        /// Metoda, která zajišťuje založení databáze a update
        /// </summary>
        public static void Init()
        {
            // The schema version is kept in the current user's registry rather than in the
            // database file.
            RegistryKey ActualVersion = Registry.CurrentUser.OpenSubKey(Settings.myRegKey + @"\Database\");

            //pokud je cesta null nebo neexistuje databáze obnovíme databázi
            bool CopyDB = true;
            // A missing key or a different stored version leaves CopyDB true.
            if (ActualVersion != null)
            {
                string DBversion = Convert.ToString(ActualVersion.GetValue("Version"));
                ActualVersion.Close();

                // pokud registry obsahují aktuální verzi databáze, nebudeme kopírovat
                // jinak  se vykoná CopyDataBase
                if (DBversion == DB_Version)
                {
                    CopyDB = false;
                }
            }

            // Pokud se verze databáze liší, nebo databáze neexistuje, pak musím novou nakopírovat
            if (CopyDB||!File.Exists(ConnectionString_Path))
            {
                // The new version is recorded before the file is copied, so a failed copy still
                // leaves the new version in the registry; the next start then copies only if the
                // file is missing.
                ActualVersion = Registry.CurrentUser.CreateSubKey(Settings.myRegKey + @"\Database\");
                ActualVersion.SetValue ("Version", DB_Version);
                ActualVersion.Close();

                string sourceDB = AppDomain.CurrentDomain.BaseDirectory + @"DataBase\" + DB_FileName;

                // Overwriting replaces the whole database with the bundled one, so all existing
                // records are lost on a version change.
                File.Copy(sourceDB, ConnectionString_Path, true);
            }
        }
    }
}
