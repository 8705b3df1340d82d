using System;

namespace NORREMEX.ExtraBackup.Common
{
    /// <summary>
    /// Události se ukládají do logu jako int, proto se pořadí nesmí měnit; nové jen na konec.
    /// </summary>
    public enum EBEvents
    {
        TaskRun,
        SmartTaskRun,
        TaskProcessFileToBackUp,
        StartProcessFileToBackUp,
        CompleteProcessFileToBackUp,
        WriteDataBase,
        StartZipping,
        CompleteZippind,
        Warning,
        Error,
        Task_Error,
        Task_Progress,
        Task_StateUpdate,
        Task_Complited,
        Connection_TryEstablish,
        Connection_Established,
        Connection_Problem,
        Restore_Unzipping,
        Restore_Unziped,
        SingleTaskDone,
        AllTaskDone,
        EmailSent,
        EmailSentError
    }

    public enum EventType
    {
        Normal,
        Information,
        Progress,
        ProgressInfo,
        Warning,
        Error,
        Critical,
        message,
        warning,
        error
    }

    /// <summary>
    /// Jedna událost služby; putuje i přes IPC do rozhraní.
    /// </summary>
    [Serializable]
    public class NotifyInfo
    {
        public long TaskID { get; set; }
        public DateTime DateCreated { get; set; }
        public EBEvents Event { get; set; }
        public EventType Type { get; set; }
        public bool IsRestore { get; set; }
        public string Message { get; set; }
        /// <summary>Procento hotové práce; 0 u událostí bez průběhu.</summary>
        public double StateComplited { get; set; }
        public string ExceptionDescription { get; set; }
    }

    /// <summary>
    /// Soubor zálohy: zdrojový soubor při zálohování, záznam z databáze při obnově.
    /// </summary>
    [Serializable]
    public class FileData
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public long FileSize { get; set; }
        public DateTime LastWriteTime { get; set; }
        public DateTime BackupDate { get; set; }
    }
}
