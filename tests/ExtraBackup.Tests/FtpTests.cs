/*
 * Runs BackUP for tasks whose destination is FTP, against a pyftpdlib server on a loopback port.
 * The tests check what lands in the server's folder, what the database records and which events
 * EventRecorder saw. FtpServer starts the process in its constructor and kills it in Dispose, so
 * each test holds it in a using block. FtpTask starts from TestEnv.LocalTask and points its
 * destination at the server. The cases are an upload in passive and in active mode, a refused
 * login, and a port where nothing listens.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;
using NORREMEX.ExtraBackup.Service.Tasks;
using Xunit;

namespace ExtraBackup.Tests
{
    /// <summary>Debian's pyftpdlib on a free loopback port, user "user" with password "pass".</summary>
    sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Port is picked once, at construction. Root is a fresh folder that the server serves as
        /// its FTP root.
        /// </summary>
        private readonly Process process;
        public readonly int Port = FreePort();
        public readonly string Root = TestEnv.NewFolder();

        public FtpServer()
        {
            // The arguments give the interface (-i), port (-p), user (-u), password (-P) and root
            // folder (-d) from the fields above; -w lets the user write.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                "-m pyftpdlib -i 127.0.0.1 -p " + Port + " -u user -P pass -d " + Root + " -w")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            // Both output streams are redirected, so they are drained asynchronously into empty
            // handlers. Otherwise a full pipe could block the server process.
            process.ErrorDataReceived += delegate { };
            process.OutputDataReceived += delegate { };
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Tries a TCP connection up to 100 times, 100 ms apart (about 10 seconds). If the
            // server never answers, the constructor still returns and the test fails later, when
            // it connects.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Binding to port 0 makes the system choose a free port, and stopping the listener
        /// releases it. The port is then free but not reserved. The closed-port test uses such a
        /// port with nothing started on it.
        /// </summary>
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            // Waits for the process to exit after Kill, so it is gone before the next server
            // starts.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class FtpTests
    {
        private static Task FtpTask(int port, string password, bool passive)
        {
            string source, destination;
            Task task = TestEnv.LocalTask(out source, out destination);
            task.Task_destination = Task.DestinationVariant.FTP;
            task.Task_destinationFTPAddr = "127.0.0.1";
            task.Task_destinationFTPPort = port;
            task.Task_destinationFTPLogin = "user";
            task.Task_destinationFTPPass = password;
            task.Task_destinationFTPPath = "/remote/dir";
            task.Task_destinationFTPPassive = passive;
            // The closed-port test expects three warnings counting down 3, 2, 1, which lines up
            // with NumberConnect set to 3 here.
            task.Task_destinationFTPAdvProxiTimeout = 5;
            task.Task_destinationFTPAdvProxiNumberConnect = 3;
            task.Task_destinationFTPAdvProxiPause = 1;
            // The executor is handed only the task's ID, so the changed settings are saved before
            // it runs.
            task.Save();
            return task;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BackUp_UploadsTheArchiveIntoANewRemoteFolder_AndRecordsItsName(bool passive)
        {
            using (FtpServer server = new FtpServer())
            using (EventRecorder recorder = new EventRecorder())
            {
                Task task = FtpTask(server.Port, "pass", passive);

                Assert.True(ExecutorBase.GetExecutor(task.ID).BackUP());

                // The server keeps files under Root, so the remote path /remote/dir appears as
                // Root/remote/dir. Single also checks that exactly one archive was uploaded.
                string uploaded = Assert.Single(Directory.GetFiles(Path.Combine(server.Root, "remote", "dir")));
                long backupID = Assert.Single(DB_BackUpFiles.Get_Available_Task_Backups(task.ID));
                // The backup row records the uploaded file's bare name, which must equal the name
                // on the server.
                Assert.Equal(Path.GetFileName(uploaded), DB_BackUpFiles.GetBackUP_ByID(backupID).BackUpFileName);
                Assert.Contains(recorder.Events, e => e.Event == EBEvents.Task_Progress && e.Message.StartsWith("Uploading") && e.StateComplited > 0);
                // The local temporary archive in the temp folder must be gone once the upload is
                // done.
                Assert.False(File.Exists(Path.GetTempPath() + Path.DirectorySeparatorChar + "temp_zip.zip"));
            }
        }

        [Fact]
        public void RefusedLogin_IsReportedOnce_WithoutRetry_AndRecordsNothing()
        {
            using (FtpServer server = new FtpServer())
            using (EventRecorder recorder = new EventRecorder())
            {
                Task task = FtpTask(server.Port, "wrong", true);

                Exception ex = Assert.ThrowsAny<Exception>(() => ExecutorBase.GetExecutor(task.ID).BackUP());

                Assert.Equal("DONT_LOG_EXCEPTION", ex.Message);
                // Exactly one Connection_TryEstablish event: a refused login is not tried again.
                Assert.Single(recorder.Events, e => e.Event == EBEvents.Connection_TryEstablish);
                Assert.Contains(recorder.Events, e => e.Event == EBEvents.Connection_Problem && e.Message == Translator.Constant.Error_WrongLoginPassword);
                Assert.Empty(DB_BackUpFiles.Get_Available_Task_Backups(task.ID));
                // No remote folder was created, so nothing was uploaded.
                Assert.False(Directory.Exists(Path.Combine(server.Root, "remote")));
            }
        }

        [Fact]
        public void ClosedPort_WarnsOncePerTry_ThenReportsTheConnectionError()
        {
            using (EventRecorder recorder = new EventRecorder())
            {
                Task task = FtpTask(FtpServer.FreePort(), "pass", true);

                Exception ex = Assert.ThrowsAny<Exception>(() => ExecutorBase.GetExecutor(task.ID).BackUP());

                Assert.Equal("DONT_LOG_EXCEPTION", ex.Message);
                // Takes the last word of each warning's message, which must count down 3, 2, 1
                // over the tries.
                Assert.Equal(new[] { "3", "2", "1" }, recorder.Events.Where(e => e.Event == EBEvents.Task_Error && e.Type == EventType.Warning)
                    .Select(e => e.Message.Split(' ').Last()));
                // After the tries, the last connection problem reported is the generic connection
                // error, not the wrong-login one.
                Assert.Equal(Translator.Constant.Error_Connection, recorder.Events.Last(e => e.Event == EBEvents.Connection_Problem).Message);
                Assert.Empty(DB_BackUpFiles.Get_Available_Task_Backups(task.ID));
            }
        }
    }
}
