/*
 * Tests that the tray form turns service events into alerts and runs file-system-watching tasks.
 * Each test first reads TestEnv.Tray, so the form exists and is subscribed before any event is
 * written. The email test captures mail with a local Python SMTP debugging server, the watcher
 * test waits on an EventRecorder, and the alert test checks settings lookup alone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NORREMEX.ExtraBackup.Common;
using NORREMEX.ExtraBackup.Service;
using NORREMEX.ExtraBackup.Service.Tasks;
using Xunit;

namespace ExtraBackup.Tests
{
    public class TrayTests
    {
        [Fact]
        public void AnEventWithAnEmailAlert_SendsTheMessageAndTheRunsLog_ThroughTheTrayForm()
        {
            Assert.NotNull(TestEnv.Tray);
            int port = FtpServer.FreePort();
            StringBuilder received = new StringBuilder();
            // Python's smtpd DebuggingServer prints each received message to stdout, ending it
            // with an "END MESSAGE" banner that the polling loop below waits for.
            using (Process sink = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m smtpd -n -c DebuggingServer 127.0.0.1:" + port)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                sink.OutputDataReceived += (s, e) => { lock (received) received.AppendLine(e.Data); };
                // Standard error is redirected, so it is read and discarded so the child process
                // does not stall on a full pipe.
                sink.ErrorDataReceived += delegate { };
                sink.BeginOutputReadLine();
                sink.BeginErrorReadLine();
                // Gives the server time to bind the port before any mail is sent.
                Thread.Sleep(1000);
                new EmailingSettings { From = "service@example.org", To = "admin@example.org", SMTPServer = "127.0.0.1", Port = port }.Save();
                AlertSettings alerts = new AlertSettings();
                // Only SingleTaskDone alerts, so the TaskRun event should appear in the mail
                // solely as a line of the detailed log.
                alerts.Events.Add(new AlertEventSetting { Event = EBEvents.SingleTaskDone, SendEmail = true });
                alerts.Save();
                try
                {
                    OutPut.Write(new NotifyInfo { Event = EBEvents.TaskRun, Message = "run started" });
                    OutPut.Write(new NotifyInfo { Event = EBEvents.SingleTaskDone, Message = "run finished" });

                    // Polls at most 100 times at 100 ms, about 10 seconds, then lets the
                    // assertions report what arrived.
                    for (int i = 0; i < 100 && !received.ToString().Contains("------------ END MESSAGE"); i++)
                        Thread.Sleep(100);
                }
                finally
                {
                    // Removes the alert settings so later tests do not send mail.
                    File.Delete(Path.Combine(Util.GetApplicationDataPath(), "AlertSettings.xml"));
                    sink.Kill();
                }
            }
            string mail = received.ToString();
            Assert.Contains("To: admin@example.org", mail);
            Assert.Contains("run finished", mail);
            Assert.Contains("Detailed log:", mail);
            Assert.Contains("- run started", mail);
        }

        [Fact]
        public void AChangeInTheSources_RunsTheWatchingTaskOnce_AfterItsDelay()
        {
            Assert.NotNull(TestEnv.Tray);
            string source, destination;
            Task task = TestEnv.LocalTask(out source, out destination);
            task.CheckFileSystemWatcher = true;
            task.TimeWorkFileSystemWatcher = 1;
            task.Save();
            FileSystemWorker.Start();
            Worker.Start();

            using (EventRecorder recorder = new EventRecorder())
            {
                // Three quick appends must collapse into one run during the watching delay.
                for (int i = 0; i < 3; i++)
                    File.AppendAllText(Path.Combine(source, "a.txt"), " changed");

                Assert.NotNull(recorder.WaitFor(e => e.TaskID == task.ID && e.Event == EBEvents.SingleTaskDone));
                Assert.Single(recorder.Events, e => e.TaskID == task.ID && e.Event == EBEvents.SmartTaskRun);
            }
            // One run leaves exactly one file in the destination.
            Assert.Single(Directory.GetFiles(destination));
        }

        [Fact]
        public void GetEventSetting_IsNullForAnEventWithoutAnAlert()
        {
            AlertSettings alerts = new AlertSettings();
            alerts.Events.Add(new AlertEventSetting { Event = EBEvents.Error, ShowBalloon = true });
            alerts.Events.Add(new AlertEventSetting { Event = EBEvents.TaskRun });

            Assert.True(alerts.GetEventSetting(new NotifyInfo { Event = EBEvents.Error }).ShowBalloon);
            // An entry with no alert flags set counts as no alert, the same as Warning, which has
            // no entry.
            Assert.Null(alerts.GetEventSetting(new NotifyInfo { Event = EBEvents.TaskRun }));
            Assert.Null(alerts.GetEventSetting(new NotifyInfo { Event = EBEvents.Warning }));
        }
    }
}
