using System;
using System.Collections.Generic;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;
using NORREMEX.ExtraBackup.Service.Tasks;

namespace NORREMEX.ExtraBackup.Service
{
    /// <summary>
    /// Zpětná volání rozhraní; rozhraní je předá službě přes Subscribe.
    /// </summary>
    public interface IExtraBackUpClient
    {
        void OnEvent(NotifyInfo info);
        void OnAbout();
        void OnNotFound(NotFoundRequest request);
        void OnOverwrite(OverwriteRequest request);
        void OnFTPPassword(string server);
    }

    /// <summary>
    /// Objekt služby na IPC portu ExtraBackupService, přes který s ní mluví rozhraní.
    /// </summary>
    public class ExtraBackUpService : MarshalByRefObject
    {
        private static readonly List<IExtraBackUpClient> clients = new List<IExtraBackUpClient>();

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Zařadí úlohu do fronty; 0 znamená žádnou úlohu.</summary>
        public void ExecuteTask(long taskID)
        {
            if (taskID != 0)
                Worker.AddTask(taskID);
        }

        public void Subscribe(IExtraBackUpClient client)
        {
            lock (clients)
                clients.Add(client);
        }

        public void Unsubscribe(IExtraBackUpClient client)
        {
            lock (clients)
                clients.Remove(client);
        }

        public List<FileData> GetBackUpFiles(long taskID)
        {
            return DB_Files.GetBackUpFiles(taskID);
        }

        /// <summary>
        /// Zařadí obnovu vybraných souborů do fronty. Prázdná cílová složka znamená původní složku
        /// každého souboru.
        /// </summary>
        public void Restore(List<long> fileIDs, string targetFolder, bool overWrite)
        {
            Worker.AddRestore(() => RestoreWorker.Restore(fileIDs, targetFolder, overWrite));
        }

        public void SetOverwriteStatus(OverwriteResponse response)
        {
            ExecutorBase.SetOverwriteStatus(response);
        }

        public void SetNotFoundStatus(NotFoundResponce responce)
        {
            ExecutorBase.SetNotFoundStatus(responce);
        }

        public void SetFTPLogin(bool status, string login, string password)
        {
            RestoreWorker.NewLogin = login;
            RestoreWorker.NewPassword = password;
            RestoreWorker.FTPNewAuth_status = status;
            RestoreWorker.FTPWaitNewAuth = false;
        }

        public static void FireEvent(NotifyInfo info)
        {
            Fire(client => client.OnEvent(info));
        }

        public static void FireAboutCallback()
        {
            Fire(client => client.OnAbout());
        }

        public static void FireNotFoundCallback(NotFoundRequest request)
        {
            Fire(client => client.OnNotFound(request));
        }

        public static void FireOverwriteCallback(OverwriteRequest request)
        {
            Fire(client => client.OnOverwrite(request));
        }

        /// <summary>
        /// Požádá rozhraní o nové přihlášení k FTP; rozhraní odpoví přes SetFTPLogin dříve, než se
        /// volání vrátí. Bez odpovědi zůstane FTPNewAuth_status false.
        /// </summary>
        public static void FireFTPPassword(string server)
        {
            RestoreWorker.FTPNewAuth_status = false;
            Fire(client => client.OnFTPPassword(server));
        }

        /// <summary>Zavolá všechna přihlášená rozhraní; to, které selže, se odhlásí.</summary>
        private static void Fire(Action<IExtraBackUpClient> call)
        {
            IExtraBackUpClient[] list;
            lock (clients)
                list = clients.ToArray();

            foreach (IExtraBackUpClient client in list)
            {
                try
                {
                    call(client);
                }
                catch (Exception)
                {
                    lock (clients)
                        clients.Remove(client);
                }
            }
        }
    }
}
