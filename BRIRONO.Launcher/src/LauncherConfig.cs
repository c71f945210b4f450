/*
 * Holds the launcher's paths and settings, mostly computed once from setting.ini in the
 * executable's folder. Static field initializers run in textual order, so SettingFile must stay
 * above every field that reads it. The properties below recompute their folder on each access and
 * create it if it is missing.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace BRIRONO.Launcher
{
    class LauncherConfig
    {
        public static bool ShowMinorTip = false;

        public static string AppRunPath = Application.StartupPath;
        public static string SettingFile = Path.Combine(AppRunPath, "setting.ini");
        /// <summary>
        /// ApplicationName in appSettings names the subfolder under the common application data
        /// folder. If the key is missing, the name is empty and the path ends at fenvario itself.
        /// </summary>
        public static string LocalAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fenvario\\" + IniFileAction.GetIniSectionKey("appSettings", "ApplicationName", SettingFile));

        public static string UpgradePath = Path.Combine(LocalAppDataPath, "upgrade");
        public static string BackupPath = Path.Combine(LocalAppDataPath, "backup");
        /// <summary>
        /// A missing Main key yields an empty string, and Path.Combine then returns the startup
        /// folder itself.
        /// </summary>
        public static string MainExe = Path.Combine(AppRunPath, IniFileAction.GetIniSectionKey("appSettings", "Main", SettingFile));
        public static string UpdateXml = Path.Combine(UpgradePath, "updateConfig.xml");
        public static string FinalUpdateXml = Path.Combine(UpgradePath, "final_updateConfig.xml");
        public static string ipConfigPath = Path.Combine(AppRunPath, "ipConfig.xml");
        public static string VerFile = Path.Combine(AppRunPath, "ver.ini");
        /// <summary>
        /// If this throws, for example from Decrypt, the type initializer fails. Any later use of
        /// LauncherConfig then throws TypeInitializationException.
        /// </summary>
        public static string AB = Utils.Decrypt(IniFileAction.GetIniSectionKey("appSettings", "UpgradeAB", SettingFile));

        public static string Directory_CommonAppData
        {
            get
            {
                string companyName = IniFileAction.GetIniSectionKey("appSettings", "ApplicationName", SettingFile);
                string _Directory_CommonAppData = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"fenvario\" + companyName);
                if (!Directory.Exists(_Directory_CommonAppData))
                {
                    Directory.CreateDirectory(_Directory_CommonAppData);
                }

                return _Directory_CommonAppData;
            }
        }

        public static String LocalConfigFile
        {
            get
            {
                return Path.Combine(Directory_CommonAppData, "localconfig.xml");
            }

        }

        public static String UserConfigFile
        {
            get
            {
                return Path.Combine(Directory_CommonAppData, "userconfig.xml");
            }
        }

        public static String DynamicConfigFile
        {
            get
            {
                return Path.Combine(Directory_CommonAppData, "dynamicConfig.ini");
            }
        }
    }
}
