using System;
using System.Diagnostics;

namespace CommonLibrary
{
    public static class Utils
    {
        /// <summary>
        /// Spustí program; chyba při spuštění se jen vrátí jako false.
        /// </summary>
        public static bool SafeProcessStart(string fileName, string arguments = "")
        {
            try
            {
                Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
