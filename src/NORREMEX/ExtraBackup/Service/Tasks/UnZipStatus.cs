using System;

namespace NORREMEX.ExtraBackup.Service.Tasks
{
    /// <summary>Odpověď na dotaz, co s existujícím souborem při obnově.</summary>
    public enum UnZipWaitStatus { Unset, Waiting, CanWrite, Skip, SkipAll, Rename, OverWrite, OverWriteAll, Cancel }

    /// <summary>Odpověď na dotaz, kde je chybějící soubor zálohy.</summary>
    public enum NotFoundWaitStatus { Unset, Waiting, Skip, NewName, Cancel }

    [Serializable]
    public class OverwriteRequest
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public DateTime DateCreated { get; set; }
    }

    [Serializable]
    public class OverwriteResponse
    {
        public UnZipWaitStatus Status { get; set; }
        /// <summary>Nový název souboru při Rename.</summary>
        public string NewZipFileName { get; set; }
    }

    [Serializable]
    public class NotFoundRequest
    {
        public string FileName { get; set; }
        public long TaskID { get; set; }
    }

    [Serializable]
    public class NotFoundResponce
    {
        public NotFoundWaitStatus Status { get; set; }
        /// <summary>Nová cesta k souboru zálohy při NewName.</summary>
        public string NewFileName { get; set; }
    }
}
