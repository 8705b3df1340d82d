/*
 * Finds newly attached ready drives by polling every two seconds and raises DriveInserted for each
 * one. Start takes a first snapshot, which only records the drive letters, and then starts a
 * timer. On each tick, GetDrives lists the drives and Poll compares their letters with the
 * previous snapshot. GetDrives is also called directly to find the drive for a removable task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NORREMEX.ExtraBackup.Common;

namespace NORREMEX.ExtraBackup.Service
{
    /// <summary>
    /// Sleduje připojené disky a hlásí každý nový.
    /// </summary>
    public static class USBWorker
    {
        public class MyDiskInfo
        {
            public string Letter { get; set; }
            public string Label { get; set; }
            public string SerialNumber { get; set; }

            /// <summary>Prázdná hodnota úlohy odpovídá libovolnému disku.</summary>
            public bool Matches(Task task)
            {
                // With an empty letter and label and a serial of 1A2B3C4D, any drive reporting
                // that serial matches, whatever letter it gets.
                return (task.DR_VolumeLetter == string.Empty || task.DR_VolumeLetter == Letter)
                    && (task.DR_VolumeLabel == string.Empty || task.DR_VolumeLabel == Label)
                    && (task.DR_VolumeSN == string.Empty || task.DR_VolumeSN == SerialNumber);
            }
        }

        private const int PollInterval = 2000;
        private static readonly object sync = new object();
        private static Timer timer;
        private static List<string> knownDrives;

        /// <summary>Nový disk; sender je jeho MyDiskInfo.</summary>
        public static event EventHandler DriveInserted;

        public static void Start()
        {
            lock (sync)
            {
                // Repeated Start calls keep the one existing timer.
                if (timer != null)
                    return;
                Poll(GetDrives());
                timer = new Timer(state => Poll(GetDrives()), null, PollInterval, PollInterval);
            }
        }

        public static List<MyDiskInfo> GetDrives()
        {
            // Drives that are not ready, such as an empty card reader, are left out; reading
            // VolumeLabel on them would throw.
            return DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => new MyDiskInfo
            {
                Letter = d.Name,
                Label = d.VolumeLabel,
                SerialNumber = GetSerialNumber(d.Name)
            }).ToList();
        }

        /// <summary>
        /// Porovná disky s minulým stavem a ohlásí ty, které přibyly. První volání jen zapamatuje
        /// stav.
        /// </summary>
        internal static void Poll(List<MyDiskInfo> drives)
        {
            List<MyDiskInfo> inserted;
            lock (sync)
            {
                // Only the letter identifies a drive. Swapping one stick for another under the
                // same letter between two ticks is therefore not reported.
                inserted = knownDrives == null ? new List<MyDiskInfo>() : drives.Where(d => !knownDrives.Contains(d.Letter)).ToList();
                knownDrives = drives.Select(d => d.Letter).ToList();
            }
            // Handlers run outside the lock; for timer ticks they run on a timer thread.
            foreach (MyDiskInfo drive in inserted)
                DriveInserted?.Invoke(drive, EventArgs.Empty);
        }

        private static string GetSerialNumber(string root)
        {
            uint serial, maxLength, flags;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT
                && GetVolumeInformation(root, null, 0, out serial, out maxLength, out flags, null, 0))
                return serial.ToString("X8");
            return string.Empty;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVolumeInformation(string rootPathName, System.Text.StringBuilder volumeName, int volumeNameSize,
            out uint serialNumber, out uint maxComponentLength, out uint fileSystemFlags, System.Text.StringBuilder fileSystemName, int fileSystemNameSize);
    }
}
