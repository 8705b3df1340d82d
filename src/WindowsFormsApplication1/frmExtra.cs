/*
 * Runs as a hidden tray form that turns file system changes and USB drive insertions into queued
 * backup tasks, and turns log messages into tray feedback. A file change is matched against each
 * watcher task's cached source files. On a match, the task's ID is held in TaskIDs while a
 * BackgroundWorker waits out the task's configured delay, and then the task goes to the service
 * worker queue. A USB insertion queues every removable task whose volume criteria fit, with no
 * delay. Each log message updates LogHistory and the Animation flag that the timer reads, and may
 * raise a balloon, a sound or an email.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CommonLibrary;
using NORREMEX.ExtraBackup.Common;
using static NORREMEX.ExtraBackup.Common.Translator;
using NORREMEX.ExtraBackup.Service;
using NORREMEX.ExtraBackup.Service.Properties;
using System.IO;
using System.Drawing;

namespace WindowsFormsApplication1
{
    public class frmExtra : Form
    {
        
        #region Private Fileds

        /// <summary>
        /// IDs of tasks that have a delayed run pending; while an ID is here, further file change
        /// events for that task are ignored.
        /// </summary>
        private List<long> TaskIDs = new List<long>();
        /// <summary>
        /// Per-task cache of the expanded source file list, so GetFiles is only called again when
        /// the task's source list text changes.
        /// </summary>
        private List<WatcherTask> watcherTasks = new List<WatcherTask>();
        private bool _Animation;
        private int _AnimationIcoIndex;
        /// <summary>
        /// Messages gathered since the last TaskRun event; the body of alert emails is built from
        /// this list.
        /// </summary>
        private List<NotifyInfo> _LogHistory;

        #endregion Private Fileds

        /// <summary>
        /// Cached snapshot of a task's source list string, its expanded files and its filters;
        /// Sources is the key used to detect a changed source list.
        /// </summary>
        private class WatcherTask
        {
            public List<string> sourcesFiles = new List<string>();
            public string Sources = "";
            public long TaskID = 0;
            public List<Filter> filters = new List<Filter>();
        }

        #region Constructors

        /// <summary>
        /// Sets up logging and the animation timer before the watchers start, so LogHistory exists
        /// before any message arrives. Events from both watchers are then handled on this form.
        /// </summary>
        public frmExtra()
        {
            InitializeComponent();
            OutPut.LogMessage += OutPut_LogMessage;
            tAnimation.Start();

            //Read History
            LogHistory = new List<NotifyInfo>();

            //Start USBWatcher
            USBWorker.Start();
            USBWorker.DriveInserted += USBWorker_DriveInserted;


            FileSystemWorker.FileSystemChange += FileSystemWorker_FileSystemChange;
            FileSystemWorker.Start();
        }

        /// <summary>
        /// Searches the cache linearly by task ID. When nothing matches, it returns a fresh,
        /// unstored instance whose TaskID is 0, which callers treat as "not cached".
        /// </summary>
        private WatcherTask GetCachedWatcherTask(long TaskID)
        {
            foreach (var item in watcherTasks)
            {
                if (item.TaskID == TaskID)
                {
                    return item;
                }
            }
           return new WatcherTask();
        }

        /// <summary>
        /// Runs for every file system change and checks each watcher task that has no delayed run
        /// pending. The event args must be FileSystemEventArgs, otherwise nothing happens.
        /// </summary>
        private void FileSystemWorker_FileSystemChange(object sender, EventArgs e)
        {
            //Start Task
            FileSystemEventArgs ea = e as FileSystemEventArgs;
            var Tasks = TaskService.GetFileSystemWatcherTasks();
            if (ea != null)
            {
                foreach (Task item in Tasks)
                {
                    if (!TaskIDs.Contains(item.ID))
                    {
                        bool IsMatchingTask = true;
                        if (!(item.CheckFileSystemWatcher))
                        {
                            IsMatchingTask = false;
                        }
                        if (item.TaskSourceList.Trim() == "")
                        {
                            IsMatchingTask = false;
                        }
                        else
                        {
                            IsMatchingTask = false;
                            var _sources = new List<string>();
                            WatcherTask _watcherTask = GetCachedWatcherTask(item.ID);
                            // First sight of this task: its files are expanded and the result is
                            // cached, so later events reuse the list.
                            if (_watcherTask.TaskID == 0)
                            {
                                var task = new WatcherTask();
                                task.sourcesFiles = item.GetFiles();
                                task.TaskID = item.ID;
                                task.Sources = item.TaskSourceList;
                                task.filters = item.Filters;
                                watcherTasks.Add(task);
                                _sources = task.sourcesFiles;
                            }
                            else
                            {
                                // The source list text differs from the cached one, so the files
                                // and filters are rebuilt; otherwise the cached list is reused as
                                // is.
                                if(_watcherTask.Sources != item.TaskSourceList)
                                {
                                    _watcherTask.sourcesFiles = item.GetFiles();
                                    _watcherTask.Sources = item.TaskSourceList;
                                    _watcherTask.filters = item.Filters;
                                    _sources = _watcherTask.sourcesFiles ;
                                }
                                else
                                {
                                    _sources = _watcherTask.sourcesFiles;
                                }
                            }
                           
                            // Both paths are lower-cased, so the comparison ignores case. For
                            // example, source "C:\Data\a.txt" gives directory "c:\data", and a
                            // change to the existing file "C:\Data\Sub\b.txt" gives "c:\data\sub",
                            // which contains it and so matches.
                            foreach (var src in _sources)
                            {
                                var sourceDirectory = new FileInfo(src).DirectoryName.ToLower();
                                var changedPath = ea.FullPath.ToLower();
                                // Only a path that exists as a file is reduced to its directory. A
                                // deleted file or a directory is compared by its whole path
                                // instead.
                                if (File.Exists(ea.FullPath))
                                {
                                    if (new FileInfo(changedPath).DirectoryName.Contains(sourceDirectory))
                                    {
                                        IsMatchingTask = true;
                                        break;
                                    }
                                }
                                else
                                {
                                    if (changedPath.Contains(sourceDirectory))
                                    {
                                        IsMatchingTask = true;
                                        break;
                                    }
                                }
                            }
                        }
                        if (TaskIDs.Contains(item.ID))
                        {
                            IsMatchingTask = false;
                        }
                        if (IsMatchingTask)
                        {
                            // The ID is recorded before the worker starts, so events that arrive
                            // during the delay do not start a second worker for the same task.
                            TaskIDs.Add(item.ID);
                            var w = new System.ComponentModel.BackgroundWorker();
                            w.DoWork += w_DoWork;
                            w.RunWorkerCompleted += w_RunWorkerCompleted;
                            // The task ID travels as the worker argument and comes back as its
                            // result for the completion handler.
                            w.RunWorkerAsync(item.ID);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs after the delay: logs the smart run, queues the task, and only then releases the ID
        /// so new changes can schedule it again.
        /// </summary>
        private void w_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            var taskId = (long)e.Result;
            OutPut.Write(new NotifyInfo()
            {
                DateCreated = DateTime.Now,
                Event = EBEvents.SmartTaskRun,
                IsRestore = false,
                TaskID = taskId,
                Type = EventType.Normal,
                Message = Constant.FileSystemWatcher_Changed,
            });
            NORREMEX.ExtraBackup.Service.Tasks.Worker.AddTask(taskId);
            TaskIDs.Remove(taskId);
        }

        private void w_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            // A new Task object is loaded here only to read its watcher delay in seconds.
            var taskId = (long)e.Argument;
            var t = new Task();
            // A task file that cannot be read keeps the default delay. The task is still queued,
            // and the worker reports why it cannot run.
            try
            {
                t.Load(taskId);
            }
            catch (Exception)
            {
            }
            // The delay is given in seconds, so a value of 30 sleeps 30000 ms on the worker
            // thread, not the UI thread.
            System.Threading.Thread.Sleep(t.TimeWorkFileSystemWatcher * 1000);
            e.Result = taskId;
        }
        #endregion Constructors

        #region Public Delegates

        /// <summary>
        /// The sender, not the event args, carries the inserted disk's information. Each removable
        /// task is checked against it.
        /// </summary>
        private void USBWorker_DriveInserted(object sender, EventArgs e)
        {
            var ea = sender as USBWorker.MyDiskInfo;
            var Tasks = TaskService.GetRemovableTasks();
            if (ea != null)
            {
                foreach (Task item in Tasks)
                {
                    // A criterion that is an empty string acts as a wildcard, and every criterion
                    // that is set must equal the disk's value. For example, letter "E" with empty
                    // label and serial matches any drive mounted as E.
                    bool IsMatchingTask = true;

                    if (item.DR_VolumeLetter != String.Empty && item.DR_VolumeLetter != ea.Letter)
                    {
                        IsMatchingTask = false;
                    }
                    if (item.DR_VolumeLabel != String.Empty && item.DR_VolumeLabel != ea.Label)
                    {
                        IsMatchingTask = false;
                    }
                    if (item.DR_VolumeSN != String.Empty && item.DR_VolumeSN != ea.SerialNumber)
                    {
                        IsMatchingTask = false;
                    }

                    if (IsMatchingTask)
                    {
                        OutPut.Write(new NotifyInfo()
                        {
                            DateCreated = DateTime.Now,
                            Event = EBEvents.SmartTaskRun,
                            IsRestore = false,
                            TaskID = item.ID,
                            Type = EventType.Normal,
                            Message = Constant.Smart_USB_Task,
                        });
                        // USB matches are queued at once, with no delay and no TaskIDs
                        // bookkeeping.
                        NORREMEX.ExtraBackup.Service.Tasks.Worker.AddTask(item.ID);
                    }
                }
            }
        }

        #endregion Public Delegates

        #region Public Properties

        /// <summary>
        /// Set true by a TaskRun message and false by AllTaskDone or SingleTaskDone;
        /// tAnimation_Tick reads it on every tick.
        /// </summary>
        public bool Animation
        {
            get { return _Animation; }
            set { _Animation = value; }
        }

        /// <summary>
        /// Frame position in the tray animation; the timer keeps it in the range 0 to 6.
        /// </summary>
        public int AnimationIcoIndex
        {
            get { return _AnimationIcoIndex; }
            set { _AnimationIcoIndex = value; }
        }

        public List<NotifyInfo> LogHistory
        {
            get { return _LogHistory; }
            set { _LogHistory = value; }
        }

        #endregion Public Properties

        #region Events
        
        /// <summary>
        /// The NotifyInfo arrives as the sender. Order matters here: TaskRun clears the history
        /// before the message is added, so each run's history starts with its own TaskRun entry.
        /// </summary>
        private void OutPut_LogMessage(object sender, EventArgs e)
        {
            NotifyInfo ea = sender as NotifyInfo;

            if (ea != null)
            {
              
                if(ea.Event == EBEvents.TaskRun)
                {
                    LogHistory.Clear();
                    Animation = true;
                }
                // A nonzero StateComplited puts the message in the tooltip. Text over 50
                // characters becomes 47 characters plus "...": a 60-character message gives 73
                // characters with the prefix, cut to 50.
                if(ea.StateComplited != 0)
                {
                    var text = "ExtraBackup: " + ea.Message;
               if (text.Length > 50)
                 {
                    text = text.Substring(0, 47) + "...";
                 }
                    notifyEB.Text = text;
                }
                // This check comes after the tooltip update, so a done event always leaves the
                // plain name in the tooltip.
                if (ea.Event == EBEvents.AllTaskDone || ea.Event == EBEvents.SingleTaskDone )
                {
                    Animation = false;
                    notifyEB.Text = "ExtraBackup";
                }

                LogHistory.Add(ea);

                // Alert settings are reloaded from storage for every message. A null event setting
                // means no alert is configured for this event, and nothing further is done.
                AlertSettings ase = new AlertSettings();
                ase.LoadSettings();
                AlertEventSetting AES = ase.GetEventSetting(ea);

                if (AES != null)
                {
                    ToolTipIcon TTI;
                    // Error maps to the Warning icon and Critical to the Error icon; Normal,
                    // ProgressInfo and any other type show Info.
                    switch (ea.Type)
                    {
                        case EventType.Normal:
                            TTI = ToolTipIcon.Info;
                            break;
                        case EventType.Error:
                            TTI = ToolTipIcon.Warning;
                            break;
                        case EventType.Critical:
                            TTI = ToolTipIcon.Error;
                            break;
                        case EventType.ProgressInfo:
                            TTI = ToolTipIcon.Info;
                            break;

                        default:
                            TTI = ToolTipIcon.Info;
                            break;
                    }
                    if (AES.ShowBalloon)
                    {
                        // The balloon timeout is 2000 ms.
                        notifyEB.ShowBalloonTip(2000, "ExtraBackup", ea.Message, TTI);
                    }
                    // The sound player is driven on the form's thread; Invoke marshals the calls
                    // there when the message comes from another thread. Any failure to play is
                    // swallowed.
                    if (AES.PlaySound && AES.FilePath != string.Empty)
                    {
                        try
                        {
                            if (InvokeRequired)
                            {
                                MethodInvoker mi = delegate
                                {
                                    MySoundPlayer.Close();
                                    MySoundPlayer.Open(AES.FilePath);
                                    MySoundPlayer.Play();
                                };
                                Invoke(mi);
                            }
                            else
                            {
                                MySoundPlayer.Close();
                                MySoundPlayer.Open(AES.FilePath);
                                MySoundPlayer.Play();
                            }
                        }
                        catch { }
                    }
                    // Email settings are also reloaded per message. Any exception while building
                    // or starting the send is turned into an EmailSentError event that carries
                    // this message's task ID.
                    if (AES.SendEmail)
                    {
                      
                        try
                        {
                            //Send Email
                            EmailingSettings ES = new EmailingSettings();
                            ES.LoadSettings();
                            string Message = ea.Message + Environment.NewLine;
                            Message += "Date: " + ea.DateCreated.ToString("dd.MM.yyyy HH:mm:ss") + Environment.NewLine;

                            // A TaskRun email holds only its own message and date. Other events
                            // add the whole history, which already includes the current message,
                            // since it was added above.
                            if (ea.Event != EBEvents.TaskRun)
                            {
                                Message += Environment.NewLine + "Detailed log:";
                                foreach (NotifyInfo item in LogHistory)
                                {
                                    Message += Environment.NewLine;
                                    Message += string.Format("Date: {0} - {1}", item.DateCreated.ToString("dd.MM.yyyy HH:mm:ss"), item.Message);
                                }
                            }

                            System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage(ES.From, ES.To, ES.Subject, Message);
                            System.Net.Mail.SmtpClient client = new System.Net.Mail.SmtpClient(ES.SMTPServer, ES.Port);
                            if (ES.Authentication)
                            {
                                client.Credentials = new System.Net.NetworkCredential(ES.UserName, ES.Password);
                            }
                            client.SendCompleted += cli_SendCompleted;
                            // The MailMessage is passed as the user state so the completion
                            // handler can dispose it together with the client.
                            client.SendAsync(mail, mail);
                           
                        }
                        catch (Exception ex)
                        {
                            ExtraBackUpService.FireEvent(new NotifyInfo()
                            {
                                ExceptionDescription = ex.ToString(),
                                Message = String.Format(Constant.Email_Sent_Error, ex.Message),
                                DateCreated = DateTime.Now,
                                IsRestore = ea.IsRestore,
                                TaskID = ea.TaskID,
                                Type = EventType.Critical,
                                Event = EBEvents.EmailSentError
                            });
                        }
                    }
                }
            }
        }

        //notify на выполнение сообщения
        void cli_SendCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((System.Net.Mail.MailMessage)e.UserState).Dispose();
            ((System.Net.Mail.SmtpClient)sender).Dispose();
            // After both objects are disposed, a failed send raises a Critical EmailSentError with
            // the full error text, and a successful one raises EmailSent. Neither event carries a
            // task ID.
            if (e.Error != null)
            {
                NotifyInfo ni = new NotifyInfo();
                ni.ExceptionDescription = e.Error.ToString();
                ni.Message = String.Format(Constant.Email_Sent_Error, e.Error.ToString());
                ni.DateCreated = DateTime.Now;
                ni.Type = EventType.Critical;
                ni.Event = EBEvents.EmailSentError;
                ExtraBackUpService.FireEvent(ni);
            }
            else
            {
                NotifyInfo ni = new NotifyInfo();
                ni.Message = Constant.Email_Sent;
                ni.Type = EventType.Normal;
                ni.Event = EBEvents.EmailSent;
                ExtraBackUpService.FireEvent(ni);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Together with the Resize and Shown handlers this keeps the window from ever staying
            // visible, so only the tray icon remains.
            WindowState = FormWindowState.Minimized;
        }

        private void Form1_Load(object sender, EventArgs e)
        {
        }

        private void Form1_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                Hide();
            }
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            Hide();
        }

        /// <summary>
        /// Fires every 200 ms. While Animation is on, it steps through seven frames, 1,2,1,3,1,3,1,
        /// one full cycle each 1.4 s. When it is off, the first frame is shown on every tick.
        /// </summary>
        private void tAnimation_Tick(object sender, EventArgs e)
        {
            if (Animation)
            {
                switch (AnimationIcoIndex)
                {
                    case 0:
                        notifyEB.Icon = Resources.tray_ico_1_cadr;
                        break;

                    case 1:
                        notifyEB.Icon = Resources.tray_ico_2_cadr;
                        break;

                    case 2:
                        notifyEB.Icon = Resources.tray_ico_1_cadr;
                        break;

                    case 3:
                        notifyEB.Icon = Resources.tray_ico_3_cadr;
                        break;

                    case 4:
                        notifyEB.Icon = Resources.tray_ico_1_cadr;
                        break;

                    case 5:
                        notifyEB.Icon = Resources.tray_ico_3_cadr;
                        break;

                    case 6:
                        notifyEB.Icon = Resources.tray_ico_1_cadr;
                        break;
                }
                AnimationIcoIndex++;
                // Wraps after frame 6 so the switch above always finds a case.
                if (AnimationIcoIndex == 7)
                {
                    AnimationIcoIndex = 0;
                }
            }
            else
            {
                notifyEB.Icon = Resources.tray_ico_1_cadr;
            }
        }

        /// <summary>
        /// The named mutex is only a probe and is closed at once. If it was newly created, no
        /// interface process holds it, so the interface is started with the "-about" argument.
        /// Otherwise the running interface is opened and asked to show About, and failures are
        /// ignored.
        /// </summary>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            bool aCreatedNewServerMutex;
            System.Threading.Mutex mutex = new System.Threading.Mutex(false, "NORREMEX ExtraBackup Interface", out aCreatedNewServerMutex);
            mutex.Close();

            if (aCreatedNewServerMutex)
            {
                string exeFile = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "ExtraBackup.exe";

                if (File.Exists(exeFile))
                {
                    Utils.SafeProcessStart(exeFile, "-about");
                }
            }
            else
            {
                try
                {
                    openInterfaceToolStripMenuItem_Click(null, null);
                    ExtraBackUpService.FireAboutCallback();
                }
                catch { }
            }
        }

        /// <summary>
        /// Starts the interface executable from the application base directory, but only if the
        /// file exists there.
        /// </summary>
        private void openInterfaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string exeFile = AppDomain.CurrentDomain.BaseDirectory + System.IO.Path.DirectorySeparatorChar + "ExtraBackup.exe";

            if (File.Exists(exeFile))
            {
                Utils.SafeProcessStart(exeFile);
            }
        }

        #endregion Events

        #region Windows Form Designer

        private System.ComponentModel.IContainer components = null;
        private NotifyIcon notifyEB;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private Timer tAnimation;
        private ToolStripMenuItem openInterfaceToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // The icon leaves the tray before it is disposed, so no tray window outlives it.
                notifyEB.Visible = false;
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the tray icon with its Open and About menu and the 200 ms animation timer. It
        /// also wires the Load, Shown and Resize handlers that keep the form hidden.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmExtra));
            notifyEB = new NotifyIcon(components);
            contextMenuStrip1 = new ContextMenuStrip(components);
            openInterfaceToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            aboutToolStripMenuItem = new ToolStripMenuItem();
            tAnimation = new Timer(components);
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // notifyEB
            // 
            notifyEB.ContextMenuStrip = contextMenuStrip1;
            notifyEB.Icon = (Icon)resources.GetObject("notifyEB.Icon");
            notifyEB.Text = "ExtraBackup";
            notifyEB.Visible = true;
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                openInterfaceToolStripMenuItem,
                toolStripSeparator1,
                aboutToolStripMenuItem});
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new Size(184, 76);
            // 
            // openInterfaceToolStripMenuItem
            // 
            openInterfaceToolStripMenuItem.Name = "openInterfaceToolStripMenuItem";
            openInterfaceToolStripMenuItem.Size = new Size(183, 22);
            openInterfaceToolStripMenuItem.Text = "Open";
            openInterfaceToolStripMenuItem.Click += openInterfaceToolStripMenuItem_Click;
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(180, 6);
            // 
            // aboutToolStripMenuItem
            // 
            aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            aboutToolStripMenuItem.Size = new Size(183, 22);
            aboutToolStripMenuItem.Text = "&About ExtraBackup...";
            aboutToolStripMenuItem.Click += aboutToolStripMenuItem_Click;
            // 
            // tAnimation
            // 
            tAnimation.Interval = 200;
            tAnimation.Tick += tAnimation_Tick;
            // 
            // frmExtra
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(284, 262);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "frmExtra";
            Text = "ExtraBackup";
            Load += Form1_Load;
            Shown += Form1_Shown;
            Resize += Form1_Resize;
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
        }

        #endregion Windows Form Designer
    }
}
