/*
 * Stages and applies application updates from an update server, then starts the main program. If a
 * staged update is present (both update XML files exist), it is applied: current files are backed
 * up, staged files are copied over them, launcher files are swapped through cmd renames, and
 * shortcuts are refreshed. If copying fails, the backup is restored. Otherwise the main program
 * starts at once and the server is queried: CheckNet finds a reachable address, CheckOnLine
 * compares versions and fetches update.xml, and DownloadMinor fetches, MD5-checks and unzips
 * changed files, then writes the final XML. These steps share AvailableIP, mDownloadUrl and the
 * static Option, so they must run in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace BRIRONO.Launcher
{
    public class UpgradeManage
    {
        /// <summary>
        /// Runs once, on the first read of Instace. It makes sure the upgrade and backup folders
        /// exist and removes .bak files left in AppRunPath by the renames in UpdateLauncher.
        /// </summary>
        private UpgradeManage()
        {
            if (!Directory.Exists(LauncherConfig.UpgradePath))
            {
                Directory.CreateDirectory(LauncherConfig.UpgradePath);
            }
            if (!Directory.Exists(LauncherConfig.BackupPath))
            {
                Directory.CreateDirectory(LauncherConfig.BackupPath);
            }
            DeleteBakFile();
        }
        private static UpgradeManage mInstance;
        private static object singletonObj = new object();

        /// <summary>
        /// NormalUpdate and SyncUpdate set this before any other step. CheckOnLine reads DevUpgrade
        /// from it and may overwrite WithGUI from the server's forceupdate header. Because it is
        /// static, the last caller's options apply to every later step.
        /// </summary>
        internal static Options Option;
        /// <summary>
        /// Base address of the server that answered CheckNet. CheckOnLine and GetInitInfo build
        /// their URLs by plain concatenation onto it, so CheckNet has to succeed before either is
        /// called.
        /// </summary>
        private string AvailableIP = "";
        public static UpgradeManage Instace
        {
            get
            {
                // Double-checked locking. The outer test skips the lock once the instance exists;
                // the inner test stops two threads that both saw null from each constructing one.
                if (mInstance == null)
                {
                    lock (singletonObj)
                    {
                        if (mInstance == null)
                        {
                            mInstance = new UpgradeManage();
                        }
                    }
                }
                return mInstance;
            }
        }

        /// <summary>
        /// 正常升级卸载前升级
        /// </summary>
        internal void NormalUpdate(Options options)
        {
            Option = options;
            // A staged update from an earlier run is applied before the main program starts.
            // Otherwise the program starts first and a new update is only downloaded and staged;
            // CheckLocal and MinorUpgrade apply it on a later launch.
            bool upgradeFiles = this.CheckLocal();
            if (upgradeFiles)
            {
                if (MinorUpgrade())
                {
                    // Release notes open only when the upgrade succeeded; the client starts either
                    // way.
                    OpenNotePad();
                }
                StartClient();
            }
            else
            {
                DLog.Write("本地没有更新，启动主程序并检查服务器上的更新");
                try
                {
                    DLog.Write("服务器上没有更新，启动主程序");
                    // The main program is launched before the server is contacted, so the network
                    // check does not delay its start.
                    System.Diagnostics.Process.Start(LauncherConfig.MainExe);
                }
                catch (Exception ex)
                {
                    ELog.Write("启动客户端 Exception" + ex.Message);
                }
                bool upgradeServer = this.CheckOnLine();
                if (upgradeServer)
                {
                    // CheckOnLine may have replaced WithGUI from the forceupdate header. The form
                    // receives mDownloadUrl with its test/ or release/ suffix already appended.
                    if (Option.WithGUI)
                    {
                        using (var frm = new WebInstallerFrm(mDownloadUrl))
                        {
                            frm.ShowDialog();
                        }
                    }
                    else
                    {
                        // Silent path: files are downloaded into the upgrade folder and the final
                        // XML is written, but nothing is copied into place in this run. The result
                        // is not checked.
                        DownloadMinor();

                    }
                }
            }


        }

        /// <summary>
        /// 同步更新：本次运行中下载并安装服务器上的更新，再启动主程序
        /// </summary>
        internal void SyncUpdate(Options options)
        {
            Option = options;
            // The && chain short-circuits. Nothing is downloaded unless the server reports a
            // different version, and nothing is installed unless every download verified. The
            // client starts in all cases.
            if (this.CheckOnLine() && DownloadMinor() && MinorUpgrade())
            {
                OpenNotePad();
            }
            StartClient();
        }

        /// <summary>
        /// 启动主程序
        /// </summary>
        private void StartClient()
        {
            try
            {
                System.Diagnostics.Process.Start(LauncherConfig.MainExe);
                DLog.Write("启动客户端");
            }
            catch (Exception ex)
            {
                ELog.Write("启动客户端 Exception" + ex.Message);
            }
        }

        /// <summary>
        /// 删除旧的可执行文件
        /// </summary>
        private void DeleteBakFile()
        {
            // Only the top level of AppRunPath is searched. The first failed delete ends the loop
            // silently, and the remaining .bak files stay for a later run.
            string[] bakFiles = Directory.GetFiles(LauncherConfig.AppRunPath, "*.bak");
            try
            {
                foreach (var item in bakFiles)
                {
                    if (File.Exists(item))
                    {
                        File.Delete(item);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 打开记事本并显示修改日志
        /// </summary>
        private void OpenNotePad()
        {
            var sourceFile = Path.Combine(LauncherConfig.AppRunPath, "updateinfo.txt");
            var targetFile = Path.Combine(LauncherConfig.AppRunPath, "更新说明.txt");
            // The move consumes updateinfo.txt, so the notes open only once per copy of that file.
            // An older 更新说明.txt is deleted first because File.Move throws when the target exists.
            if (File.Exists(sourceFile))
            {
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
                File.Move(sourceFile, targetFile);
                System.Diagnostics.Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad",
                    UseShellExecute = false,
                    Arguments = targetFile
                });

            }

        }

        /// <summary>
        /// 检查本地是否存在更新
        /// </summary>
        /// <returns>是否存在？true:false</returns>
        private bool CheckLocal()
        {
            DLog.Write("开始检查本地更新");
            // Both files must exist. UpdateXml comes from CheckOnLine or DownloadMinor, and
            // FinalUpdateXml is saved only at the end of a DownloadMinor in which every needed
            // file verified.
            if (File.Exists(LauncherConfig.UpdateXml) && File.Exists(LauncherConfig.FinalUpdateXml))
            {
                DLog.Write("[CheckLocal]updateConfig.xml文件存在");
                return true;
            }
            DLog.Write("[CheckLocal]没有更新，清除缓存");
            // Without a complete staged update, partial downloads and old backups are cleared, so
            // the next download starts without stale files.
            DeleteDir(LauncherConfig.UpgradePath);
            DeleteDir(LauncherConfig.BackupPath);
            return false;
        }

        /// <summary>
        /// 检查缓存文件是否完整将需要更新的文件放入list中
        /// </summary>
        /// <param name="fileList">需要更新文件的集合</param>
        /// <returns>完整？true:false</returns>
        private bool CheckFiles(out List<string> fileList)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(LauncherConfig.FinalUpdateXml);
            XmlElement root = xmlDoc.DocumentElement;
            fileList = new List<string>();
            DLog.Write("[MinorUpgrade]检查小版本更新文件是否完整...");
            // The minor list is read from the final XML, where DownloadMinor set needupdate to 0
            // for files that already match the server. Each entry still marked 1 is looked up by
            // name in the upgrade folder. Its fullpath value, a path relative to the application
            // folder, goes into the list for CopyFiles.
            foreach (XmlNode minorFile in root.SelectSingleNode("minor").ChildNodes)
            {
                if (minorFile.Attributes["needupdate"].Value == "1")
                {
                    string fileName = minorFile.Attributes["name"].Value;
                    string fullPath = minorFile.Attributes["fullpath"].Value;
                    string originPath = Path.Combine(LauncherConfig.UpgradePath, minorFile.Attributes["name"].Value);
                    // One missing file invalidates the whole stage. Both caches are cleared and
                    // false is returned, so MinorUpgrade changes nothing and the files must be
                    // downloaded again.
                    if (!File.Exists(originPath))
                    {
                        DLog.Write(string.Format("[MinorUpgrade]检查小版本更新文件{0}不存在", originPath));
                        DeleteDir(LauncherConfig.UpgradePath);
                        DeleteDir(LauncherConfig.BackupPath);
                        DLog.Write(string.Format("清理缓存文件"));
                        return false;
                    }
                    fileList.Add(fullPath);
                }
            }
            DLog.Write("[MinorUpgrade]小版本更新文件完整");
            return true;
        }

        /// <summary>
        /// 替换快捷方式
        /// </summary>
        /// <returns></returns>
        public bool ChangeShortcut()
        {
            DLog.Write("开始替换快捷方式");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(LauncherConfig.UpdateXml);
            XmlElement root = xmlDoc.DocumentElement;
            // Shortcut data comes from UpdateXml, not the final XML. If the shortcuts node is
            // absent, SelectSingleNode gives null and HasChildNodes throws; MinorUpgrade catches
            // and logs that exception.
            XmlNode shortcutsNode = root.SelectSingleNode("/AutoUpdater/shortcuts");
            string desktopPath = "";
            string startMenuPath = "";
            //有其中之一的节点就更新快捷方式
            if (shortcutsNode.HasChildNodes)
            {
                XmlNode desktopNode = shortcutsNode.SelectSingleNode("desktop/lnk");
                //更新桌面快捷方式
                if (desktopNode != null)
                {
                    DLog.Write("开始修改桌面快捷方式");
                    string iconPath = desktopNode.Attributes["icon"].Value;
                    string linkName = desktopNode.Attributes["title"].Value;
                    string pLinkName = desktopNode.Attributes["previous"].Value;
                    string args = desktopNode.Attributes["args"].Value;
                    // Reads the Shell Folders key under HKLM. Value names are matched by
                    // substring, so every name containing "Desktop" or "Programs" is taken, and
                    // the last one enumerated wins.
                    var registryKey = OpenRegistryPath(Registry.LocalMachine,
                        "/software/microsoft/windows/currentversion/explorer/shell folders");
                    if (registryKey != null)
                    {
                        var vnames = registryKey.GetValueNames();
                        foreach (var v in vnames)
                        {
                            if (v.Contains("Desktop"))
                            {
                                desktopPath = registryKey.GetValue(v).ToString();
                            }
                            if (v.Contains("Programs"))
                            {
                                startMenuPath = registryKey.GetValue(v).ToString();
                            }
                        }
                        // The key returned by OpenRegistryPath is owned here and closed once its
                        // values are read.
                        registryKey.Close();
                    }
                    //删除原快捷方式
                    if (!string.IsNullOrEmpty(desktopPath))
                    {
                        // The link named by previous is removed before the one named by title is
                        // created, so a renamed shortcut does not leave its old copy behind. If
                        // the previous link does not exist, nothing is deleted.
                        Shortcut.DeleteShortcut(desktopPath, pLinkName);
                        DLog.Write("删除旧的快捷方式");

                        //创建新的快捷方式
                        ShortcutArgs deskArgs = new ShortcutArgs
                        {
                            LinkPath = Path.Combine(desktopPath, linkName),
                            Description = "",
                            IconLocation = LauncherConfig.MainExe + ",0",
                            TargetPath = Path.Combine(LauncherConfig.AppRunPath, "Launcher.exe"),
                            Arguments = args,
                            WindowStyle = 1,
                            WorkingDirectory = LauncherConfig.AppRunPath
                        };
                        // The new link always runs Launcher.exe in AppRunPath with the args from
                        // the XML, uses icon 0 of the main executable, and opens in a normal
                        // window. ShortcutArgs appends .lnk to the title if it lacks one.
                        Shortcut.CreateLnk(deskArgs);
                    }
                    else
                    {
                        DLog.Write("destop路径为空");
                    }
                }

                //开始菜单快捷方式
                XmlNode groupNode = shortcutsNode.SelectSingleNode("group/lnk");
                //更新开始菜单快捷方式
                if (groupNode != null)
                {
                    DLog.Write("开始替换开始菜单中的快捷方式");
                    string linkName = groupNode.Attributes["title"].Value;
                    string args = groupNode.Attributes["args"].Value;
                    string iconPath = groupNode.Attributes["icon"].Value;
                    string pLinkName = groupNode.Attributes["previous"].Value;
                    //获取开始菜单路径

                    var registryKey = OpenRegistryPath(Registry.LocalMachine,
                        "/software/microsoft/windows/currentversion/explorer/shell folders");
                    // The Start menu block runs independently of the desktop block. A group/lnk
                    // node is handled even when no desktop node exists, and the Programs path is
                    // read again here.
                    if (registryKey != null)
                    {
                        foreach (var v in registryKey.GetValueNames())
                        {
                            if (v.Contains("Programs"))
                            {
                                startMenuPath = registryKey.GetValue(v).ToString();
                            }
                        }
                        registryKey.Close();
                    }

                    //删除原快捷方式
                    if (!string.IsNullOrEmpty(startMenuPath))
                    {
                        // Skipped entirely when no Programs folder was found; otherwise the same
                        // delete-then-create sequence runs as for the desktop.
                        Shortcut.DeleteShortcut(startMenuPath, pLinkName);

                        //创建新的快捷方式
                        ShortcutArgs deskArgs = new ShortcutArgs
                        {
                            LinkPath = Path.Combine(startMenuPath, linkName),
                            IconLocation = LauncherConfig.MainExe + ",0",
                            TargetPath = Path.Combine(LauncherConfig.AppRunPath, "Launcher.exe"),
                            Arguments = args,
                            WindowStyle = 1,
                            WorkingDirectory = LauncherConfig.AppRunPath
                        };
                        Shortcut.CreateLnk(deskArgs);
                    }
                    else
                    {
                        DLog.Write("startmenu 路径为空");
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// 进行小规模更新
        /// </summary>
        /// <returns>success：true  fails:false</returns>
        private bool MinorUpgrade()
        {
            List<string> fileList;
            // CheckFiles fills fileList with the fullpath of every minor file still marked for
            // update. If it returns false, it has already cleared both caches.
            bool check = CheckFiles(out fileList);
            if (!check)
            {
                DLog.Write("小版本更新文件不全，本次没有更新");
                return false;
            }
            try
            {
                //进行更新前关闭后台程序
                CloseDAMarketHelper();
                // Current files are copied into BackupPath, then staged files over them. Both
                // copies use the same relative list, so a failed install can be undone by copying
                // from BackupPath.
                CopyFiles(LauncherConfig.AppRunPath, LauncherConfig.BackupPath, fileList);
                // success is false only when CopyFiles hit an exception. Staged files that are
                // simply missing are skipped and still count as success.
                bool success = CopyFiles(LauncherConfig.UpgradePath, LauncherConfig.AppRunPath, fileList);
                try
                {
                    //更新快捷方式
                    ChangeShortcut();

                }
                catch (Exception ex)
                {
                    ELog.Write(ex.Message + ex.StackTrace);
                }
                // UpdateLauncher runs whether or not the file copy succeeded, and its result is
                // not checked.
                UpdateLauncher();
                if (success)
                {
                    // After a successful copy, the staged files and the backup are no longer
                    // needed and are cleared.
                    DeleteDir(LauncherConfig.UpgradePath);
                    DeleteDir(LauncherConfig.BackupPath);
                    DLog.Write("[MinorUpgrade]小版本更新成功");
                    return true;
                }
                // Rollback: the backed-up files are copied back over the application folder, and
                // false is returned.
                CopyFiles(LauncherConfig.BackupPath, LauncherConfig.AppRunPath, fileList);
                DLog.Write("[MinorUpgrade]小版本更新失败，回滚至本地版本");
                return false;
            }
            catch (Exception ex)
            {
                ELog.Write(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 在进行更新之前关闭后台程序
        /// </summary>
        /// <returns></returns>
        private bool CloseDAMarketHelper()
        {
            try
            {
                var pName = "DAMarket_BackHelper";
                var pInfo = Process.GetProcessesByName(pName);
                DLog.Write("[后台进程数量]:" + pInfo.Length);
                if (pInfo.Length > 0)
                {
                    foreach (var item in pInfo)
                    {
                        // Every process with that exact name is killed.
                        item.Kill();
                    }
                }
                // The one-second pause gives the killed processes time to exit before MinorUpgrade
                // starts copying files.
                Thread.Sleep(1000);
                DLog.Write("[中断后台进程成功]");
                return true;
            }
            catch (Exception)
            {
                DLog.Write("[中断后台进程异常]");
            }
            return false;
        }

        /// <summary>
        /// 检查服务器,下载更新包
        /// </summary>
        /// <returns></returns>
        bool CheckOnLine()
        {
            // Without a reachable server address from CheckNet, nothing else runs and false is
            // returned.
            if (this.CheckNet())
            {
                try
                {
                    // Reassigning the field here discards any suffix from an earlier call, so
                    // test/ and release/ do not pile up. If serviceinfo.jsp could not be fetched,
                    // its empty text fails to parse and the exception lands in the catch below.
                    mDownloadUrl = GetDownloadUrl();
                    var localVer = this.GetLocalVer();
                    DLog.Write(string.Format("[CheckOnLine]检查更新，本地 ver = {0}", localVer));
                    HttpWebRequest request;
                    // DevUpgrade selects ut=0 here and the test/ folder further down. Otherwise
                    // ut=1 and release/ are used.
                    if (Option.DevUpgrade)
                    {
                        request = (HttpWebRequest)HttpWebRequest.Create(this.AvailableIP + "interface/ynstore/apps/isupdate.jsp?ut=0");
                    }
                    else
                    {
                        request = (HttpWebRequest)HttpWebRequest.Create(this.AvailableIP + "interface/ynstore/apps/isupdate.jsp?ut=1");
                    }
                    // The same ab header is also sent by GetInitInfo and DownloadMinor.
                    request.Headers.Add("ab", LauncherConfig.AB);
                    DLog.Write(string.Format("ab = {0}", LauncherConfig.AB));
                    // A HEAD request is enough because the answer comes entirely in response
                    // headers: minorver carries the server version, and forceupdate may override
                    // WithGUI.
                    request.Method = "HEAD";
                    int onlineVer;
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        // A missing or non-numeric minorver makes int.Parse throw, which ends in
                        // the catch and reports no update.
                        onlineVer = int.Parse(response.GetResponseHeader("minorver"));
                        try
                        {
                            // If forceupdate is absent or not a boolean, the parse fails silently
                            // and WithGUI keeps the caller's value.
                            Option.WithGUI = bool.Parse(response.GetResponseHeader("forceupdate"));
                        }
                        catch (Exception)
                        {

                        }
                    }
                    DLog.Write(string.Format("[CheckOnLine]检查服务器更新，服务器 Ver = {0}", onlineVer));

                    // Any difference counts, not only a higher server number. Example: local 123
                    // with server 124 or 122 means update; server 0 means none. A failed local
                    // read gives -1, which differs from every positive server version.
                    if (onlineVer > 0 && onlineVer != localVer)
                    {
                        DLog.Write("准备下载updateConfig.xml");
                        if (Option.DevUpgrade)
                        {
                            // The suffix is appended to the field itself, so DownloadMinor and
                            // WebInstallerFrm both use the suffixed URL.
                            this.mDownloadUrl += "test/";
                        }
                        else
                        {
                            this.mDownloadUrl += "release/";
                        }

                        using (WebClient client = new WebClient())
                        {
                            // Overwrites any earlier update.xml. That file alone is not a staged
                            // update, because CheckLocal also requires the final XML.
                            client.DownloadFile(this.mDownloadUrl + "update.xml", LauncherConfig.UpdateXml);

                        }
                        DLog.Write("下载updateConfig.xml成功");
                        return true;
                    }
                    DLog.Write("本次无更新！");
                    return false;
                }
                catch (Exception)
                {
                    ELog.Write("[CheckOnLine]Head 请求出错");
                }
            }
            return false;
        }

        /// <summary>
        /// Package base URL. CheckOnLine sets it; DownloadMinor and WebInstallerFrm read it.
        /// </summary>
        public string mDownloadUrl = "";

        /// <summary>
        /// 下载小规模更新文件
        /// </summary>
        /// <returns></returns>
        private bool DownloadMinor()
        {
            using (WebClient client = new WebClient())
            {
                client.Headers.Add("ab", LauncherConfig.AB);
                try
                {
                    DLog.Write("[DownloadMinor]准备下载小版本更新文件");
                    var baseUrl = mDownloadUrl;
                    // update.xml is normally already present from CheckOnLine and is fetched here
                    // only when it is absent.
                    if (!File.Exists(LauncherConfig.UpdateXml))
                    {
                        client.DownloadFile(baseUrl + "update.xml", LauncherConfig.UpdateXml);
                    }
                    XmlDocument xmlDoc = new XmlDocument();
                    xmlDoc.Load(LauncherConfig.UpdateXml);
                    XmlElement root = xmlDoc.DocumentElement;
                    XmlNodeList minorNodeList = root.SelectSingleNode("minor").ChildNodes;
                    for (int i = 0; i < minorNodeList.Count; i++)
                    {
                        var rMd5 = minorNodeList[i].Attributes["unzipmd5"].Value;
                        var rZmd5 = minorNodeList[i].Attributes["zipmd5"].Value;
                        var fName = minorNodeList[i].Attributes["name"].Value;
                        var downloadPath = Path.Combine(LauncherConfig.UpgradePath, fName + ".urd");
                        var unzipFilePath = Path.Combine(LauncherConfig.UpgradePath, fName);
                        var originPath = Path.Combine(LauncherConfig.AppRunPath, fName);
                        // A file is fetched only if it is missing locally or its local MD5 differs
                        // from unzipmd5. The .urd must match zipmd5, and the file unzipped from it
                        // must match unzipmd5. Any mismatch ends the whole download with false,
                        // and no final XML is written.
                        if (!File.Exists(originPath) || HashFileByMD5(originPath) != rMd5)
                        {
                            DLog.Write(string.Format("[DownloadMinor]{0}准备下载", fName + ".urd"));
                            client.DownloadFile(baseUrl + fName + ".urd", downloadPath);
                            if (HashFileByMD5(downloadPath) == rZmd5)
                            {
                                // Unzips into the upgrade folder itself. The entry inside the .urd
                                // must be named fName, or the following hash reads a missing file
                                // and fails.
                                UnzipFile(downloadPath, LauncherConfig.UpgradePath);
                                if (HashFileByMD5(unzipFilePath) == rMd5)
                                {
                                    DLog.Write(string.Format("[DownloadMinor]{0}下载成功", fName));
                                    continue;
                                }
                                DLog.Write(string.Format("[DownloadMinor]{0}下载失败", originPath));
                                return false;
                            }
                            DLog.Write(string.Format("[DownloadMinor]{0}下载失败", originPath));
                            return false;
                        }
                        DLog.Write(string.Format("[DownloadMinor]{0}不需要下载", fName));
                        // The needupdate=0 mark is set only in the in-memory document and reaches
                        // disk through the final XML. CheckFiles and UpdateLauncher then leave the
                        // file out, while update.xml stays unchanged.
                        minorNodeList[i].Attributes["needupdate"].Value = "0";

                    }
                    //launcher更新文件，launcher、config、updateconfig

                    var launchFilesNode = root.SelectSingleNode("launcherFiles");
                    // Launcher files go through the same checks, but they are recorded under
                    // launcherFiles and installed later by UpdateLauncher, not by CopyFiles.
                    if (launchFilesNode.HasChildNodes)
                    {
                        XmlNodeList launcherNodList = root.SelectSingleNode("launcherFiles").ChildNodes;
                        foreach (XmlNode item in launcherNodList)
                        {
                            var rMd5 = item.Attributes["unzipmd5"].Value;
                            var rZmd5 = item.Attributes["zipmd5"].Value;
                            var fName = item.Attributes["name"].Value;
                            var downloadPath = Path.Combine(LauncherConfig.UpgradePath, fName + ".urd");
                            var unzipFilePath = Path.Combine(LauncherConfig.UpgradePath, fName);
                            var originPath = Path.Combine(LauncherConfig.AppRunPath, fName);
                            if (!File.Exists(originPath) || HashFileByMD5(originPath) != rMd5)
                            {
                                DLog.Write(string.Format("[DownloadMinor]{0}准备下载", fName + ".urd"));
                                client.DownloadFile(baseUrl + fName + ".urd", downloadPath);
                                if (HashFileByMD5(downloadPath) != rZmd5)
                                {
                                    DLog.Write(string.Format("[DownloadMinor]{0}下载失败", originPath));
                                    return false;
                                }
                                UnzipFile(downloadPath, LauncherConfig.UpgradePath);
                                if (HashFileByMD5(unzipFilePath) == rMd5)
                                {
                                    DLog.Write(string.Format("[DownloadMinor]{0}下载成功", fName));
                                    continue;
                                }
                                DLog.Write(string.Format("[DownloadMinor]{0}下载失败", originPath));
                                return false;
                            }
                            DLog.Write(string.Format("[DownloadMinor]{0}不需要下载", fName));
                            item.Attributes["needupdate"].Value = "0";
                        }
                    }

                    DLog.Write("保存final_updateConfig.xml");
                    // Saving is the last step, so the final XML exists only when every needed file
                    // was downloaded and verified.
                    xmlDoc.Save(LauncherConfig.FinalUpdateXml);
                }
                catch (Exception ex)
                {
                    // Network, XML and missing-attribute errors all end here as false. Files
                    // already downloaded stay in the upgrade folder.
                    ELog.Write("[DownloadMinor]下载小版本更新文件出错" + ex.Message + ex.StackTrace);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// 拷贝指定文件
        /// </summary>
        /// <param name="sourceDir">源目录</param>
        /// <param name="desDir">目标目录</param>
        /// <param name="fileList">更新文件的列表</param>
        /// <returns></returns>
        private bool CopyFiles(string sourceDir, string desDir, List<string> fileList)
        {
            try
            {
                foreach (var item in fileList)
                {
                    // The source is found by file name only, at the top of sourceDir, while the
                    // target keeps the relative path. Example: item "plugins\a.dll" copies
                    // sourceDir\a.dll to desDir\plugins\a.dll, creating desDir\plugins first.
                    var source = Path.Combine(sourceDir, Path.GetFileName(item));
                    var target = Path.Combine(desDir, item);
                    var targetDir = Path.GetDirectoryName(target);
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                    // A missing source is skipped without error, so true means no exception
                    // occurred, not that every file was copied. An exception midway returns false
                    // with the earlier files already replaced.
                    if (File.Exists(source))
                    {
                        File.Copy(source, target, true);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ELog.Write("[CopyFiles]时发生异常" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 用cmd替换launcher文件
        /// </summary>
        /// <returns></returns>
        private bool UpdateLauncher()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(LauncherConfig.FinalUpdateXml);
            XmlElement root = xmlDoc.DocumentElement;
            try
            {
                // Reads launcherFiles from the final XML. If that node is missing, HasChildNodes
                // throws and the catch below returns false.
                var updateFilesNode = root.SelectSingleNode("launcherFiles");
                if (updateFilesNode.HasChildNodes)
                {
                    foreach (XmlNode item in updateFilesNode.ChildNodes)
                    {
                        if (item.Attributes["needupdate"].Value == "1")
                        {
                            var fullpath = item.Attributes["fullpath"].Value;
                            // A quote would end the quoted cmd argument, and cmd expands percent
                            // signs, so such paths are logged and skipped instead of being placed
                            // in a command line.
                            if (fullpath.IndexOfAny(new[] { '"', '%' }) >= 0)
                            {
                                ELog.Write("[UpdateLauncher]文件路径无效");
                                continue;
                            }
                            DLog.Write(string.Format("{0}需要更新", fullpath));
                            var source = Path.Combine(LauncherConfig.UpgradePath, fullpath);
                            var targetFile = Path.Combine(LauncherConfig.AppRunPath, fullpath);
                            var targetPath = Path.GetDirectoryName(targetFile);
                            // An older .bak is removed first because ren fails when the new name
                            // already exists.
                            if (File.Exists(targetFile + ".bak"))
                            {
                                File.Delete(targetFile + ".bak");
                            }
                            // The file is renamed rather than overwritten, which Windows permits
                            // even for a running executable. ren takes only a bare new name, hence
                            // GetFileName. Example: C:\app\Launcher.exe becomes Launcher.exe.bak
                            // in the same folder; DeleteBakFile removes it on a later start.
                            Utils.RunCmd("cmd.exe", string.Format("/c ren \"{0}\" \"{1}\"", targetFile, Path.GetFileName(targetFile + ".bak")));
                            DLog.Write(string.Format("{0}文件重命名成功", item.Attributes["name"].Value));
                            try
                            {
                                Utils.RunCmd("cmd.exe", string.Format("/c copy \"{0}\" \"{1}\"", source, targetFile));
                            }
                            catch (Exception)
                            {
                                // Undo: the .bak is renamed back to the original name before
                                // returning false.
                                Utils.RunCmd("cmd.exe", string.Format("/c ren \"{0}\" \"{1}\"", targetFile + ".bak", Path.GetFileName(targetFile)));
                                return false;
                            }
                        }
                        continue;
                    }
                    DLog.Write("替换launcher成功");
                }
                return true;
            }
            catch (Exception ex)
            {
                ELog.Write(ex.Message + ex.StackTrace);
                return false;
            }
        }

        /// <summary>
        /// 解压缩文件
        /// </summary>
        /// <param name="zipFileFullPath">压缩包路径</param>
        /// <param name="destPath">解压目的路径</param>
        private void UnzipFile(string zipFileFullPath, string destPath)
        {
            string baseDir = Path.GetFullPath(destPath);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            using (ZipStorer zipper = ZipStorer.Open(zipFileFullPath, FileAccess.Read))
            {
                foreach (ZipStorer.ZipFileEntry entry in zipper.ReadCentralDir())
                {
                    // Each entry path is fully resolved, so entries using .. or a rooted name that
                    // land outside destPath are logged and skipped, while the rest are extracted.
                    string unzipFilePath = Path.GetFullPath(Path.Combine(destPath, entry.FilenameInZip));
                    if (!unzipFilePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    {
                        ELog.Write(string.Format("[UnzipFile]压缩包条目路径无效：{0}", entry.FilenameInZip));
                        continue;
                    }
                    zipper.ExtractFile(entry, unzipFilePath);
                }
            }
        }

        /// <summary>
        /// 删除文件及其子文件
        /// </summary>
        /// <param name="dir"></param>
        private void DeleteDir(string dir)
        {

            try
            {
                // Files are deleted before recursing into subfolders, and no folder is ever
                // removed, so the directory tree remains, only emptied. A failure is logged and
                // stops work in that folder only; the caller continues with its other subfolders.
                string[] dirs = Directory.GetDirectories(dir);
                string[] filesn = Directory.GetFiles(dir);
                //先删除文件
                foreach (string file in filesn)
                    File.Delete(file);
                //再迭代删除子文件夹
                foreach (string d in dirs)
                    DeleteDir(d);

            }
            catch (Exception ex)
            {
                ELog.Write("[DeleteDir]删除文件时出错" + ex.Message);
            }
        }

        /// <summary>
        /// 拷贝文件夹
        /// </summary>
        /// <param name="Src">拷贝源文件夹</param>
        /// <param name="Dst">拷贝目的文件夹</param>
        private void CopyDirectory(string Src, string Dst)
        {
            // Dst gets a trailing separator so names can be appended by plain concatenation. An
            // empty Dst throws here.
            if (Dst[Dst.Length - 1] != Path.DirectorySeparatorChar)
                Dst += Path.DirectorySeparatorChar;

            if (!Directory.Exists(Dst))
                Directory.CreateDirectory(Dst);

            // Returns both files and folders. Folders are copied recursively; files overwrite any
            // existing copy at the destination.
            string[] fileList = Directory.GetFileSystemEntries(Src);

            foreach (string file in fileList)
            {
                if (Directory.Exists(file))
                {
                    CopyDirectory(file, Dst + Path.GetFileName(file));
                }
                else
                {
                    File.Copy(file, Dst + Path.GetFileName(file), true);
                }
            }
        }
        /// <summary>  
        /// HASH运算文件，并返回运算值   
        /// </summary>
        public static string HashFileByMD5(string filePath)
        {
            string result = string.Empty;
            try
            {
                // Returns the Base64 text of the MD5 digest, the form the zipmd5 and unzipmd5
                // attributes must have in order to match. Any failure, such as a missing file,
                // yields an empty string, which callers then treat as a mismatch.
                using (FileStream file = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
                    result = Convert.ToBase64String(md5.ComputeHash(file));
                    md5.Clear();
                }
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// 检查网络，记录可达IP
        /// </summary>
        /// <returns></returns>
        public bool CheckNet()
        {
            DLog.Write("[CheckNet]检查网络连接...");
            // GetDomains returns a single address from the settings file, so the loop body runs
            // once.
            var domainList = GetDomains();
            foreach (Domain dom in domainList)
            {
                var checkPage = "interface/common/valconect.jsp";
                var xmlDoc = new XmlDocument();
                var resultCode = "";
                try
                {
                    // The check page is loaded as XML directly from the URL. Any network or parse
                    // error leaves resultCode empty.
                    xmlDoc.Load((dom.IIP + checkPage));
                    var root = xmlDoc.DocumentElement;
                    resultCode = root.Attributes["resultcode"].Value;
                }
                catch (Exception)//none net
                {
                    DLog.Write(string.Format("[CheckNet]{0} 不可用", dom.IIP));
                }
                // Only resultcode 000000 counts as reachable. The first such address is stored in
                // AvailableIP and the search stops.
                if (resultCode == "000000")
                {
                    DLog.Write(string.Format("[CheckNet]{0} 可用", dom.IIP));
                    this.AvailableIP = dom.IIP;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 获取服务器上包地址
        /// </summary>
        /// <returns></returns>
        string GetDownloadUrl()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(GetInitInfo());
            XmlElement root = xmlDoc.DocumentElement;
            // A missing updateinfo node or downloadurl attribute throws to the caller,
            // CheckOnLine.
            string downloadUrl = root.SelectSingleNode("/service/updateinfo")
                .Attributes["downloadurl"].Value;

            return downloadUrl;
        }

        /// <summary>
        /// 获取发行包的存放地址
        /// </summary>
        /// <returns></returns>
        private string GetInitInfo()
        {
            var initWeb = this.AvailableIP + "interface/ynstore/init/serviceinfo.jsp";
            string html = "";
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers.Add("ab", LauncherConfig.AB);
                try
                {
                    var buffer = client.DownloadData(initWeb);
                    // WebClient does not decompress on its own here, so a gzip Content-Encoding is
                    // undone by reading 1000-byte blocks into outStream. buffer holds the
                    // decompressed bytes once the loop ends.
                    var responseHeader = client.ResponseHeaders["Content-Encoding"];
                    if (!string.IsNullOrEmpty(responseHeader) && responseHeader.Contains("gzip"))
                    {
                        var mStream = new MemoryStream(buffer);
                        var outStream = new MemoryStream();
                        int len = 0;
                        GZipStream gStream = new GZipStream(mStream, CompressionMode.Decompress);
                        byte[] bt = new byte[1000];
                        while ((len = gStream.Read(bt, 0, bt.Length)) > 0)
                        {
                            outStream.Write(bt, 0, len);
                            buffer = outStream.ToArray();
                        }
                        html = Encoding.GetEncoding("UTF-8").GetString(buffer);
                    }
                    else
                    {
                        html = Encoding.GetEncoding("UTF-8").GetString(buffer);
                    }
                }
                catch (Exception ex)
                {
                    // Any error is printed to the console and the empty string is returned, which
                    // GetDownloadUrl then fails to parse.
                    Console.WriteLine(ex.Message);
                }
            }
            return html;
        }

        /// <summary>
        /// 获取IP列表
        /// </summary>
        /// <returns></returns>
        private List<Domain> GetDomains()
        {
            List<Domain> domList = new List<Domain>();
            // The server address is stored encrypted under appSettings/IP in the settings file and
            // decrypted before use. IPType is fixed to "1".
            var ip = Utils.Decrypt(IniFileAction.GetIniSectionKey("appSettings", "IP",LauncherConfig.SettingFile));
            domList.Add(new Domain { IIP = ip, IPType = "1" });
            return domList;
        }

        #region base method
        /// <summary>
        /// 打开注册表路径
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private RegistryKey OpenRegistryPath(RegistryKey root, String s)
        {
            // The leading slash is dropped and a trailing one added, so every segment ends in a
            // slash. Example: "/software/microsoft" becomes "software/microsoft/", which opens
            // software, then microsoft beneath it.
            s = s.Remove(0, 1) + "/";
            RegistryKey key = root;
            while (s.IndexOf("/") != -1)
            {
                RegistryKey parent = key;
                key = key.OpenSubKey(s.Substring(0, s.IndexOf("/")));
                // Close each key opened on the way; the caller's root stays open.
                if (parent != root)
                {
                    parent.Close();
                }
                s = s.Remove(0, s.IndexOf("/") + 1);
            }

            // The caller owns and closes the returned key, which OpenSubKey opens read-only. A
            // segment that does not exist makes OpenSubKey return null.
            return key;
        }

        private int GetMarjorVer()
        {
            try
            {
                var marVer = IniFileAction.GetIniSectionKey("Version", "Ver", LauncherConfig.VerFile);
                // Only the part before the first dot is returned: "3.1.0" gives 3. A missing or
                // non-numeric value gives -1.
                return int.Parse(marVer.Split('.')[0]);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private int GetLocalVer()
        {
            try
            {
                var localVer = IniFileAction.GetIniSectionKey("appSettings", "Ver", LauncherConfig.SettingFile);
                int localIntVer = 0;
                int i = 0;
                var v = localVer.Split('.');
                // Parts are weighted by powers of ten from the right: "1.2.3" gives 3×1 + 2×10 +
                // 1×100 = 123. Any parse failure gives -1.
                for (int j = v.Length - 1; j >= 0; j--)
                {
                    localIntVer += int.Parse(v[j]) * (int)(Math.Pow(10, i++));
                }
                return localIntVer;
            }
            catch (Exception)
            {
                return -1;
            }
        }
        #endregion
        #region dll method

        void UpdateService()
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(LauncherConfig.UpdateXml);
            XmlElement root = xmlDoc.DocumentElement;
            XmlNode serviceNode = root.SelectSingleNode("/AutoUpdater/service");
            if (serviceNode != null)
            {
                // Reads the service node from UpdateXml. optype 1 uninstalls the service named by
                // name with InstallUtil /u, copies the staged file over it and installs it again;
                // optype 2 only uninstalls it.
                var optype = serviceNode.Attributes["optype"].Value;
                var srvName = serviceNode.Attributes["name"].Value;
                if (optype == "1")//修改
                {
                    Utils.RunCmd(Path.Combine(LauncherConfig.AppRunPath, "InstallUtil.exe"), string.Format("/u {0}", srvName));
                    var source = Path.Combine(LauncherConfig.UpgradePath, srvName);
                    var target = Path.Combine(LauncherConfig.AppRunPath, srvName);
                    try
                    {
                        File.Copy(source, target, true);
                        Utils.RunCmd(Path.Combine(LauncherConfig.AppRunPath, "InstallUtil.exe"), srvName);
                    }
                    catch (Exception ex)
                    {
                        ELog.Write(string.Format("更新服务时出错：{0}{1}", ex.Message, ex.StackTrace));
                    }

                }
                else if (optype == "2")//删除
                {
                    Utils.RunCmd(Path.Combine(LauncherConfig.AppRunPath, "InstallUtil.exe"), string.Format("/u {0}", srvName));
                }
            }
        }
        #endregion
    }
}
