/*
 * Declares the settings kept as XML files in the per-user data folder: general settings with the
 * language, per-event alert options and e-mail delivery options. Each type names its own file and
 * inherits loading and saving from SettingsBase.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommonLibrary;

namespace NORREMEX.ExtraBackup.Common
{
    public class Settings : SettingsBase
    {
        /// <summary>Naposledy načtená nastavení.</summary>
        public static Settings settings;

        /// <summary>Klíč v HKEY_CURRENT_USER.</summary>
        public static readonly string myRegKey = @"Software\NORREMEX\ExtraBackup";

        /// <summary>Jazyk zpráv; prázdný znamená výchozí texty.</summary>
        public string Language { get; set; } = "";

        protected override string FileName
        {
            get { return Path.Combine(Util.GetApplicationDataPath(), "Settings.xml"); }
        }

        public override void Load()
        {
            // base.Load fills this instance first, and the static settings points to it only after
            // that succeeds. Translator reads the language from that static field.
            base.Load();
            settings = this;
        }
    }

    /// <summary>
    /// One entry of AlertSettings.Events. The three flags choose which alerts fire for Event.
    /// </summary>
    public class AlertEventSetting
    {
        public EBEvents Event { get; set; }
        public bool ShowBalloon { get; set; }
        public bool PlaySound { get; set; }
        /// <summary>Zvukový soubor (.wav).</summary>
        public string FilePath { get; set; } = "";
        public bool SendEmail { get; set; }
    }

    /// <summary>
    /// Upozornění (bublina, zvuk, e-mail) pro jednotlivé události.
    /// </summary>
    public class AlertSettings : SettingsBase
    {
        /// <summary>
        /// With no file, or a file without entries, the list is empty and GetEventSetting returns
        /// null for every event.
        /// </summary>
        public List<AlertEventSetting> Events { get; set; } = new List<AlertEventSetting>();

        protected override string FileName
        {
            get { return Path.Combine(Util.GetApplicationDataPath(), "AlertSettings.xml"); }
        }

        public void LoadSettings()
        {
            Load();
        }

        /// <summary>
        /// Nastavení upozornění pro událost; null, pokud událost žádné upozornění nemá.
        /// </summary>
        public AlertEventSetting GetEventSetting(NotifyInfo info)
        {
            // An entry whose three flags are all false is passed over, so a later entry for the
            // same event can still match. For example, {Error, all false} followed by {Error,
            // PlaySound} returns the second entry.
            return Events.FirstOrDefault(e => e.Event == info.Event && (e.ShowBalloon || e.PlaySound || e.SendEmail));
        }
    }

    public class EmailingSettings : SettingsBase
    {
        public string From { get; set; } = "";
        public string To { get; set; } = "";
        /// <summary>
        /// Initializer values are kept when the file lacks the property, because Load copies them
        /// from a freshly created instance.
        /// </summary>
        public string Subject { get; set; } = "ExtraBackup";
        public string SMTPServer { get; set; } = "";
        public int Port { get; set; } = 25;
        public bool Authentication { get; set; }
        public string UserName { get; set; } = "";
        public string Password { get; set; } = "";

        protected override string FileName
        {
            get { return Path.Combine(Util.GetApplicationDataPath(), "EmailingSettings.xml"); }
        }

        public void LoadSettings()
        {
            Load();
        }
    }
}
