/*
 * Entry point of the launcher. It first records an operation in the operation log, then parses the
 * command line and takes one of three update paths. --with-gui goes straight to the GUI update,
 * and --sync runs the synchronous update. Otherwise the update runs only if no other process from
 * the same executable path is running; if one is, the main application is started instead. Both
 * GUI paths enable visual styles before handing over to UpgradeManage.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BRIRONO.Launcher
{
    static class Program
    {
        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main(String[] args)
        {

            // Logging failures are ignored so they cannot stop the update.
            try
            {
                String operate = "检查更新";
                String opparam = OperateLog.Instance.GetOperateParams(null,null);
                OperateLog.Instance.WriteLog(operate, opparam);
            }
            catch (Exception)
            { }

            Options options = new Options();
            // Parse always returns true, so one branch is always taken. WithGUI is tested first,
            // so --with-gui wins over --sync.
            if (options.Parse(args))
            {
                if (options.WithGUI)
                {
                    UpdateWithGUI(options);
                    return;
                }
                else if (options.Sync)
                {
                    //同步更新
                    SyncUpdate(options);
                    return;
                }
                else
                {
                    NormalUpdate(options);

                }
            }

        }

        private static void SyncUpdate(Options options)
        {
            UpgradeManage.Instace.SyncUpdate(options);
        }

        private static void UpdateWithGUI(Options options)
        {
            // Visual styles must be set before the installer window is created.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            UpgradeManage.Instace.NormalUpdate(options);
        }

        private static void CheckAndStartUSBService()
        {
            try
            {
                if (ServiceHelper.ExistService("USBService"))
                {
                    int state = ServiceHelper.GetServiceState("USBService");
                    if (state == 0)
                    {
                        ServiceHelper.StartService("USBService");
                    }
                }
                else
                {
                    string installutil = Path.Combine(LauncherConfig.AppRunPath, "InstallUtil.exe");
                    string usbservice = Path.Combine(LauncherConfig.AppRunPath, "USBService.exe");
                    if (File.Exists(installutil) && File.Exists(usbservice))
                    {
                        Utils.RunCmd(installutil, usbservice);
                        ServiceHelper.StartService("USBService");
                    }
                }
            }
            catch(Exception)
            {}
        }

        private static void NormalUpdate(Options options)
        {
            // A non-null result means another copy of this same executable is already running.
            Process instance = RunningInstance();
            if (instance == null)
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);              
                UpgradeManage.Instace.NormalUpdate(options);
            }
            else
            {
                // Launches the main application from the Main path in setting.ini instead of
                // running a second update.
                Process.Start(LauncherConfig.MainExe);
            }
        }
        /// <summary>
        /// 查看有没有实例正在运行
        /// </summary> 
        private static Process RunningInstance()
        {
            // Reading MainModule of another process can throw, for example without access rights.
            // Any exception ends the search and returns null, which lets the update run.
            try
            {
                Process current = Process.GetCurrentProcess();
                // Matching by process name first and by file path below means a different program
                // with the same name is not taken for this one.
                Process[] processes = Process.GetProcessesByName(current.ProcessName);
                //遍历与当前进程名称相同的进程列表 
                foreach (Process process in processes)
                {
                    //如果实例已经存在则忽略当前进程 
                    if (process.Id != current.Id)
                    {
                        //保证要打开的进程同已经存在的进程来自同一个文件路径
                        if (System.Reflection.Assembly.GetExecutingAssembly().Location.Replace("/", "\\") == process.MainModule.FileName)
                        {
                            //返回已经存在的进程
                            return process;
                        } 
                    } 
                }
            }
            catch (Exception)
            { }
            return null;
        }
        /// <summary>
        /// 隐藏当前进程，显示老进程
        /// </summary>
        /// <param name="instance"></param>
        private static void HandleRunningInstance(Process instance)
        {
            //调用API函数，SwpRestore 显示窗口
            ShowWindowAsync(instance.MainWindowHandle, 1);
            //调用API函数，把窗口显示到最前端
            SetForegroundWindow(instance.MainWindowHandle);
        }
    }
}
