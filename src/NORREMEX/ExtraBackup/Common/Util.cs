using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

namespace NORREMEX.ExtraBackup.Common
{
    public static class Util
    {
        /// <summary>
        /// Datová složka aplikace pro aktuálního uživatele; založí se, pokud chybí.
        /// </summary>
        public static string GetApplicationDataPath()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NORREMEX", "ExtraBackup");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static class Channels
    {
        /// <summary>
        /// Zaregistruje IPC kanál na daném portu. Plná úroveň filtru typů dovolí předávat objekty
        /// zpětných volání rozhraní.
        /// </summary>
        public static IpcChannel RegisterChannel(string portName)
        {
            Hashtable properties = new Hashtable();
            properties["portName"] = portName;
            properties["name"] = portName;
            BinaryServerFormatterSinkProvider serverFormatter = new BinaryServerFormatterSinkProvider();
            serverFormatter.TypeFilterLevel = TypeFilterLevel.Full;
            IpcChannel channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), serverFormatter);
            ChannelServices.RegisterChannel(channel, false);
            return channel;
        }
    }
}
