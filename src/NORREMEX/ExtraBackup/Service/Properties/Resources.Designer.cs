using System.Drawing;
using System.Resources;

namespace NORREMEX.ExtraBackup.Service.Properties
{
    /// <summary>
    /// Ikony tray ikony (Resources.resx).
    /// </summary>
    internal static class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new ResourceManager("NORREMEX.ExtraBackup.Service.Properties.Resources", typeof(Resources).Assembly);
                return resourceManager;
            }
        }

        internal static Icon tray_ico_1_cadr
        {
            get { return (Icon)ResourceManager.GetObject("tray_ico_1_cadr"); }
        }

        internal static Icon tray_ico_2_cadr
        {
            get { return (Icon)ResourceManager.GetObject("tray_ico_2_cadr"); }
        }

        internal static Icon tray_ico_3_cadr
        {
            get { return (Icon)ResourceManager.GetObject("tray_ico_3_cadr"); }
        }
    }
}
