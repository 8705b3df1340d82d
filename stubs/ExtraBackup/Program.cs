// Stand-in for ExtraBackup.exe, the separate interface program that the tray menu starts and that
// talks with the service over IPC. It is a plain console program that does the interface's part
// and no more: it prints the service's events, answers its prompts from its command line, hands a
// task over and asks for a restore.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Threading;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service;
using NORREMEX.ExtraBackup.Service.Tasks;

namespace ExtraBackup
{
    public class Program : MarshalByRefObject, IExtraBackUpClient
    {
        private const string Usage = @"ExtraBackup.exe                  prints the service's events until Enter
ExtraBackup.exe -about           as above, after saying it was asked for the about screen
ExtraBackup.exe -send ID         hands task ID over to the service
ExtraBackup.exe -restore ID FOLDER OVERWRITE [ANSWER...]
    restores every recorded file of task ID into FOLDER (empty: each file's own folder),
    OVERWRITE true or false. Answers, taken in order:
    skip | skipall | overwrite | overwriteall | cancel | rename:NAME   for a file that exists
    notfound:skip | notfound:cancel | notfound:PATH                   for a missing backup
    ftp:LOGIN:PASSWORD                                                for a refused FTP login";

        private readonly ExtraBackUpService service;
        private readonly List<string> answers;
        private readonly ManualResetEvent restoreDone = new ManualResetEvent(false);

        private Program(ExtraBackUpService service, IEnumerable<string> answers)
        {
            this.service = service;
            this.answers = answers.ToList();
        }

        public static int Main(string[] args)
        {
            string command = args.Length > 0 ? args[0] : "";
            if (command == "-send" && args.Length == 2)
            {
                Remoting.SendTask(long.Parse(args[1]));
                return 0;
            }
            if (command != "" && command != "-about" && !(command == "-restore" && args.Length >= 4))
            {
                Console.WriteLine(Usage);
                return 1;
            }

            IpcChannel channel = Channels.RegisterChannel("ExtraBackupInterface" + Process.GetCurrentProcess().Id);
            ExtraBackUpService service = (ExtraBackUpService)Activator.GetObject(typeof(ExtraBackUpService), "ipc://ExtraBackupService/ExtraBackupService");
            Program client = new Program(service, args.Skip(4));
            service.Subscribe(client);
            Console.WriteLine("Connected to the service");
            try
            {
                if (command == "-about")
                    client.OnAbout();
                if (command == "-restore")
                {
                    List<long> fileIDs = service.GetBackUpFiles(long.Parse(args[1])).Select(f => f.ID).ToList();
                    Console.WriteLine("Restoring {0} files", fileIDs.Count);
                    service.Restore(fileIDs, args[2], bool.Parse(args[3]));
                    client.restoreDone.WaitOne();
                }
                else
                {
                    Console.ReadLine();
                }
            }
            finally
            {
                service.Unsubscribe(client);
                ChannelServices.UnregisterChannel(channel);
            }
            return 0;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>Takes the first answer with the given prefix off the list; null when none is left.</summary>
        private string TakeAnswer(Func<string, bool> kind)
        {
            lock (answers)
            {
                string answer = answers.FirstOrDefault(kind);
                answers.Remove(answer);
                return answer;
            }
        }

        public void OnEvent(NotifyInfo info)
        {
            Console.WriteLine("{0:HH:mm:ss} [{1}] {2}: {3}", info.DateCreated, info.TaskID, info.Event, info.Message);
            if (info.IsRestore && info.Event == EBEvents.SingleTaskDone || info.Event == EBEvents.AllTaskDone)
                restoreDone.Set();
        }

        public void OnAbout()
        {
            Console.WriteLine("Asked for the about screen");
        }

        public void OnOverwrite(OverwriteRequest request)
        {
            string answer = TakeAnswer(a => !a.StartsWith("notfound:") && !a.StartsWith("ftp:"));
            Console.WriteLine("File exists: {0}, {1} bytes, {2:dd.MM.yyyy HH:mm:ss}; answer: {3}", request.FileName, request.FileSize, request.DateCreated, answer ?? "none");
            if (answer == null)
                return;
            string[] parts = answer.Split(new[] { ':' }, 2);
            service.SetOverwriteStatus(new OverwriteResponse
            {
                Status = (UnZipWaitStatus)Enum.Parse(typeof(UnZipWaitStatus), parts[0], true),
                NewZipFileName = parts.Length > 1 ? parts[1] : null
            });
        }

        public void OnNotFound(NotFoundRequest request)
        {
            string answer = TakeAnswer(a => a.StartsWith("notfound:"));
            Console.WriteLine("Backup not found: {0} (task {1}); answer: {2}", request.FileName, request.TaskID, answer ?? "none");
            if (answer == null)
                return;
            answer = answer.Substring("notfound:".Length);
            NotFoundResponce responce = new NotFoundResponce { Status = NotFoundWaitStatus.NewName, NewFileName = answer };
            if (answer == "skip")
                responce.Status = NotFoundWaitStatus.Skip;
            else if (answer == "cancel")
                responce.Status = NotFoundWaitStatus.Cancel;
            service.SetNotFoundStatus(responce);
        }

        public void OnFTPPassword(string server)
        {
            string answer = TakeAnswer(a => a.StartsWith("ftp:"));
            Console.WriteLine("FTP login for {0}; answer: {1}", server, answer ?? "none");
            string[] parts = (answer ?? "ftp::").Split(new[] { ':' }, 3);
            service.SetFTPLogin(answer != null, parts[1], parts[2]);
        }
    }
}
