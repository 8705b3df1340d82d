/*
 * Starts a single-instance backup service, or hands a task to the instance that is already
 * running. An optional first argument is a task ID, and it must parse to a non-zero value and load
 * before anything else happens. A system-wide named mutex decides the role: a second process
 * forwards its task ID over IPC and quits. The first process opens the remoting server, prepares
 * the database, settings and translations, and queues the task before it starts the worker and the
 * form. A ten-second timer then ends the process once the worker is idle, no interface process
 * holds its named mutex, and no removable-media or file-watcher tasks are registered.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service.DataBase;
using System.Threading;
using CommonLibrary;
using WindowsFormsApplication1;

namespace NORREMEX.ExtraBackup.Service
{
    static class Program
    {
        /// <summary>
        /// Assigned only just before Application.Run, so timer_Tick must allow it to still be null
        /// when the first tick fires.
        /// </summary>
        private static frmExtra frmMain;
        static MethodInvoker at;
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // These handlers are registered first so that failures during the rest of startup are
            // also reported through OutPut.
            Application.ThreadException += new ThreadExceptionEventHandler(ThreadExceptionHandler);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            Application.ApplicationExit += new EventHandler(Application_ApplicationExit);

            Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;

            long taskID = 0;

            // With no argument, taskID stays 0 and the process starts as a server with nothing
            // queued. A non-numeric or zero argument, or a task that fails to load, exits before
            // the mutex is touched.
            if (args.Length > 0)
            {
                long.TryParse(args[0], out taskID);
                if (taskID == 0)
                    return;
                NORREMEX.ExtraBackup.Common.Task task = new NORREMEX.ExtraBackup.Common.Task();
                if (!task.Load(taskID))
                    return;
            }

            bool createdNew;
            // The mutex is requested with initial ownership; createdNew is false when another
            // process already created it, which makes this process the client.
            using (System.Threading.Mutex mutex = new System.Threading.Mutex(true, "NORREMEX ExtraBackup", out createdNew))
            {
                if (!createdNew)
                {
                    // Sends the ID to the running instance even when it is 0, because the argument
                    // was absent.
                    Remoting.SendTask(taskID);
                    Application.Exit();
                    return;
                }

                GC.KeepAlive(mutex);

                // Registers ExtraBackUpService at the endpoint that Remoting.SendTask in later
                // processes connects to, so it runs only in the process that owns the mutex.
                Remoting.OpenChannel();
                DB_Util.Init();

                // Settings are loaded only when the shared static instance has not been filled
                // yet.
                if (NORREMEX.ExtraBackup.Common.Settings.settings == null)
                {
                    new NORREMEX.ExtraBackup.Common.Settings().Load();
                }

                NORREMEX.ExtraBackup.Common.Translator.LoadTranslationFromFile();

                // The first callback comes after 10 s and repeats every 10 s on a thread-pool
                // thread; disposing the timer at the end of the using block stops it once the form
                // closes.
                using (System.Threading.Timer timer = new System.Threading.Timer(new System.Threading.TimerCallback(timer_Tick), null, 10000, 10000))
                {
                    if (taskID != 0)
                    {
                        // The task is queued before Worker.Start so that it is present when the
                        // worker begins.
                        Tasks.Worker.AddTask(taskID);
                    }

                    GC.KeepAlive(timer);
                    Tasks.Worker.Start();
                    Console.ReadLine();
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    frmMain = new WindowsFormsApplication1.frmExtra();
                    Application.Run(frmMain);
                }
            }
        }




        /// <summary>
        /// Runs on a timer thread, so closing the form is marshalled through Invoke when the form's
        /// thread is different.
        /// </summary>
        private static void timer_Tick(object obj)
        {
           
                if (Tasks.Worker.Tasks.Count() == 0)
                {
                    Console.WriteLine("Worker.Tasks.Count()");
                    if (Tasks.Worker.CurrentTask == null)
                    {
                        Console.WriteLine("Worker.CurrentTask");
                        bool createdNew;
                        // Opening without ownership and closing at once is only a probe:
                        // createdNew true means no other process currently has the interface mutex
                        // open.
                        var interfaceMutex = new System.Threading.Mutex(false, "NORREMEX ExtraBackup Interface", out createdNew);
                        interfaceMutex.Close();
                        if (createdNew)
                        {
                            Console.WriteLine("OK");
                            // Registered removable-media or file-watcher tasks keep the process
                            // alive even when the worker is idle.
                            if (TaskService.GetRemovableTasks().Count > 0)
                                return;
                            if (TaskService.GetFileSystemWatcherTasks().Count > 0)
                                return;

                            // Errors while closing the form are ignored so that the exit below
                            // still happens.
                            try
                            {

                                if (frmMain != null)
                                {
                                    if (frmMain.InvokeRequired)
                                    {
                                        frmMain.Invoke((MethodInvoker)delegate()
                                            {
                                                frmMain.Close();
                                            });
                                    }
                                    else
                                    {
                                        frmMain.Close();
                                    }

                                }
                            }
                            catch
                            {

                            }
                            Application.Exit();
                            // Environment.Exit ends the process even if other foreground threads
                            // are still running.
                            Environment.Exit(0);
                        }


                    }
                }
         
        }

        static void Application_ApplicationExit(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Handles exceptions on Windows Forms threads; a failure while reporting is swallowed so
        /// the handler itself never throws.
        /// </summary>
        private static void ThreadExceptionHandler(object sender, ThreadExceptionEventArgs args)
        {
            try
            {
                OutPut.Write(new NotifyInfo
                {
                    Event = EBEvents.Error,
                    Type = EventType.error,
                    Message = string.Format(NORREMEX.ExtraBackup.Common.Translator.Constant.Error_Fatal, args.Exception.Message)
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles exceptions from any thread that reach the AppDomain; ExceptionObject is written
        /// with ToString because it need not be an Exception.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                OutPut.Write(new NotifyInfo
                {
                    Event = EBEvents.Error,
                    Type = EventType.error,
                    Message = string.Format(NORREMEX.ExtraBackup.Common.Translator.Constant.Error_Fatal, args.ExceptionObject.ToString())
                });
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// The server side publishes one singleton ExtraBackUpService under a well-known URI; the
    /// client side reaches that same object by its ipc URL.
    /// </summary>
    public class Remoting
    {
        public static void OpenChannel()
        {   
            Console.WriteLine("Starting server!!!");
            System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider ServerFormatter = new System.Runtime.Remoting.Channels.BinaryServerFormatterSinkProvider();
            ServerFormatter.TypeFilterLevel = System.Runtime.Serialization.Formatters.TypeFilterLevel.Full;
            NORREMEX.ExtraBackup.Common.Channels.RegisterChannel("ExtraBackupService");
            System.Runtime.Remoting.RemotingConfiguration.RegisterWellKnownServiceType(typeof(ExtraBackUpService), "ExtraBackupService", System.Runtime.Remoting.WellKnownObjectMode.Singleton);
            Console.WriteLine("Started server");
         }
        public static void SendTask(long taskID)
        {
            var channel = new System.Runtime.Remoting.Channels.Ipc.IpcClientChannel();
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(channel, false); //Registering the channel
            // Activator.GetObject returns a proxy, so ExecuteTask runs inside the server process,
            // not in this one.
            ExtraBackUpService service = (ExtraBackUpService)Activator.GetObject(typeof(ExtraBackUpService), "ipc://ExtraBackupService/ExtraBackupService"); //Instantiating the remote object and connecting to it
            service.ExecuteTask(taskID);
        }
    }
}
