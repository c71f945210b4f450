/*
 * Wraps the Windows service control manager so the launcher can test whether a service exists,
 * read a coarse state, and install, start, stop or uninstall it. Each method except StopService
 * opens a manager handle, then opens or creates the service under it, makes one call, and on
 * success closes the service handle before the manager handle. StopService instead polls through
 * ServiceController. Program.CheckAndStartUSBService calls ExistService, GetServiceState and
 * StartService in that order, and UnInstallService runs StopService before deleting. Every member
 * is static and no state is shared between calls.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;

namespace BRIRONO.Launcher
{
    public class ServiceHelper
    {
        /// <summary>
        /// Releases handles from OpenSCManager, OpenService and CreateService, and every method
        /// here releases the handles it opened on its success path.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern void CloseServiceHandle(IntPtr SCHANDLE);

        /// <summary>
        /// Returns a zero handle on failure. The service type, start type and error control are
        /// passed as plain ints from the caller's local constants.
        /// </summary>
        [DllImport("Advapi32.dll")]

        private static extern IntPtr CreateService(IntPtr SC_HANDLE, string lpSvcName, string lpDisplayName,

        int dwDesiredAccess, int dwServiceType, int dwStartType, int dwErrorControl, string lpPathName,

        string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName,

        string lpPassword);

        /// <summary>
        /// Returns nonzero once the service is marked for deletion.
        /// </summary>
        [DllImport("advapi32.dll")]
        private static extern int DeleteService(IntPtr SVHANDLE);

        [DllImport("kernel32.dll")]
        private static extern int GetLastError();

        [DllImport("advapi32.dll")]

        private static extern IntPtr OpenSCManager(string lpMachineName, string lpSCDB, int scParameter);

        /// <summary>
        /// OpenService alone sets the last-error value. Its third argument is used as the requested
        /// access mask by every caller.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]

        private static extern IntPtr OpenService(IntPtr SCHANDLE, string lpSvcName, uint dwNumServiceArgs);

        /// <summary>
        /// Fills SERVICE_STATUS through the ref argument and returns nonzero on success.
        /// </summary>
        [DllImport("advapi32.dll")]

        private static extern int QueryServiceStatus(IntPtr SVHANDLE, ref SERVICE_STATUS serviceState);

        /// <summary>
        /// The three-argument extern that the string-name StartService overload below wraps. A zero
        /// result means the start request failed.
        /// </summary>
        [DllImport("advapi32.dll")]

        private static extern int StartService(IntPtr SVHANDLE, int dwNumServiceArgs, string lpServiceArgVectors);

        /// <summary>
        /// 判断服务是否存在
        /// </summary>
        /// <param name="svcName">服务名</param>
        /// <returns>服务是否存在</returns>
        public static bool ExistService(string svcName)
        {
            // True only when OpenService succeeds. A service that exists but cannot be opened,
            // e.g. access denied, also reports false.
            int GENERIC_WRITE = 0x40000000;
            //连接服务控制管理器
            IntPtr sc_handle = OpenSCManager(null, null, GENERIC_WRITE);
            // A zero handle means the manager could not be opened with the requested access, so
            // the method reports false without opening the service.
            if (sc_handle.ToInt32() != 0)
            {
                uint GENERIC_READ = 0x80000000;
                //打开服务
                IntPtr sv_handle = OpenService(sc_handle, svcName, GENERIC_READ);
                // Only whether the open succeeds matters, so the handle is closed at once without
                // any query.
                if (sv_handle.ToInt32() != 0)
                {
                    CloseServiceHandle(sv_handle);
                    CloseServiceHandle(sc_handle);
                    return true;
                }
                else
                {
                    CloseServiceHandle(sc_handle);
                    return false;
                }

            }
            return false;
        }

        /// <summary>
        /// 获取服务状态
        /// </summary>
        /// <param name="serviceName">服务名</param>
        /// <returns>-1：无法获取  0:已停止或正在停止  1:其他状态</returns>
        public static int GetServiceState(string serviceName)
        {
            // State 1 (SERVICE_STOPPED) and state 3 (SERVICE_STOP_PENDING) map to 0, and any other
            // state maps to 1. A failed manager open, service open or query gives -1.
            int SERVICE_QUERY_STATUS = 0x0004;

            // Stays -1 unless both handles open and the status query succeeds.
            int returnValue = -1;

            IntPtr scmHandle = OpenSCManager(null, null, SERVICE_QUERY_STATUS);

            if (scmHandle != IntPtr.Zero)
            {
                IntPtr serviceHandle = OpenService(scmHandle, serviceName, (uint)SERVICE_QUERY_STATUS);

                if (serviceHandle != IntPtr.Zero)
                {
                    SERVICE_STATUS serviceStatus = new SERVICE_STATUS();

                    // A failed query leaves -1 but still closes the service handle.
                    if (QueryServiceStatus(serviceHandle, ref serviceStatus) == 1)
                    {
                        // Example: a running service reports 4 and gives 1, a start-pending
                        // service reports 2 and also gives 1, and a stop-pending one reports 3 and
                        // gives 0. A 0 is what makes CheckAndStartUSBService send a start request.
                        if (serviceStatus.currentState == 1 || serviceStatus.currentState == 3)
                        {
                            returnValue = 0;
                        }
                        else
                        {
                            returnValue = 1;
                        }
                    }

                    CloseServiceHandle(serviceHandle);
                }
            }

            CloseServiceHandle(scmHandle);

            return returnValue;
        }

        /// <summary>
        /// 安装服务
        /// </summary>
        /// <param name="svcPath">服务路径</param>
        /// <param name="svcName">服务名</param>
        /// <param name="svcDispName">显示名</param>
        /// <returns></returns>
        public static bool InstallService(string svcPath, string svcName, string svcDispName)
        {
            //服务控制管理器
            int SC_MANAGER_CREATE_SERVICE = 0x0002;
            //服务类型,其中SERVICE_WIN32_OWN_PROCESS表示启动的服务独占一个进程
            int SERVICE_WIN32_OWN_PROCESS = 0x00000010;
            //服务启动选项,SERVICE_ASTO_START表示所有的服务在系统启动时自动启动
            int SERVICE_AUTO_START = 0x00000002;
            //服务错误控制类型SERVICE_ERROR_NORMAL表示启动程序直接取得错误信息，显示在屏幕上
            int SERVICE_ERROR_NORMAL = 0x00000001;
            //标准访问权限
            int SERVICE_ALL_ACCESS = 0xF01FF;
            // Creates an auto-start service that runs in its own process, then starts it. A null
            // start account runs it as LocalSystem. Returns true only when both create and start
            // succeed.
            try
            {
                //连接服务控制管理器
                IntPtr sc_handle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);

                // If the manager cannot be opened, no handle exists yet, so false is returned with
                // nothing to close.
                if (sc_handle.ToInt32() != 0)
                {
                    //创建一项服务（所谓服务其实也是一种windows程序，只不过它在windows启动时运行而已）,并获得这项服务的句柄
                    IntPtr sv_handle = CreateService(sc_handle, svcName, svcDispName, SERVICE_ALL_ACCESS, SERVICE_WIN32_OWN_PROCESS, SERVICE_AUTO_START, SERVICE_ERROR_NORMAL, svcPath, null, 0, null, null, null);
                    // A zero handle means creation failed, for example when a service of that name
                    // is already registered.
                    if (sv_handle.ToInt32() == 0)
                    {
                        CloseServiceHandle(sc_handle);
                        return false;
                    }
                    else
                    {
                        //开始一项服务
                        if (StartService(sv_handle, 0, null) == 0)
                        {
                            // The service is already created at this point, so it stays installed
                            // even though false is returned.
                            CloseServiceHandle(sv_handle);
                            CloseServiceHandle(sc_handle);
                            return false;
                        }
                        else
                        {
                            CloseServiceHandle(sv_handle);
                            CloseServiceHandle(sc_handle);
                            return true;
                        }
                        
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception reaches the caller, so this method does not hide P/Invoke errors
                // the way Program's callers do.
                throw ex;
            }
        }

        public static bool StartService(string svcName)
        {
            // Returns false when the service is missing or StartService fails. StartService also
            // fails when the service is already running.
            int SC_MANAGER_CREATE_SERVICE = 0x0002;
            // Requested on the service handle, and it includes the right to start the service.
            int SERVICE_ALL_ACCESS = 0xF01FF;
            try
            {
                IntPtr sc_handle = OpenSCManager(null, null, SC_MANAGER_CREATE_SERVICE);

                if (sc_handle.ToInt32() != 0)
                {
                    // A zero handle covers both a missing service and one that cannot be opened
                    // with full access.
                    IntPtr handle = OpenService(sc_handle, svcName, (uint)SERVICE_ALL_ACCESS);
                    if (handle.ToInt32() == 0)
                    {
                        CloseServiceHandle(sc_handle);
                        return false;
                    }
                    else
                    {
                        // Starts the service with no arguments. A service that is already running
                        // makes this return zero, so false is returned.
                        if(StartService(handle, 0, null) == 0)
                        {
                            CloseServiceHandle(handle);
                            CloseServiceHandle(sc_handle);
                            return false;
                        }
                        else
                        {
                            CloseServiceHandle(handle);
                            CloseServiceHandle(sc_handle);
                            return true;
                        }
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public static void StopService(string serviceName)
        {
            // Sends Stop when the service is Running, or once it is Running or Paused after a
            // pending state, and polls every 100 ms until it reports Stopped or is gone.
            ServiceController[] services = ServiceController.GetServices();
            // The name match is exact and case-sensitive. If no service matches, the method
            // returns without stopping or waiting.
            foreach (ServiceController service in services)
            {
                if (service.ServiceName.Equals(serviceName))
                {
                    // stopSent ensures Stop is sent at most once across the first check and every
                    // later poll.
                    bool stopSent = service.Status == ServiceControllerStatus.Running;
                    if (stopSent)
                    {
                        service.Stop();
                    }
                    while (true)
                    {
                        bool found = false;
                        // GetServices is queried again on each pass because a ServiceController
                        // caches Status until Refresh.
                        foreach (ServiceController sc in ServiceController.GetServices())
                        {
                            if (sc.ServiceName.Equals(serviceName))
                            {
                                found = true;
                                if (sc.Status != ServiceControllerStatus.Stopped)
                                {
                                    // Example: a service found in StartPending is not stopped at
                                    // first. The loop sleeps until a poll sees Running, then sends
                                    // Stop once and keeps polling until it sees Stopped.
                                    if (!stopSent && (sc.Status == ServiceControllerStatus.Running || sc.Status == ServiceControllerStatus.Paused))
                                    {
                                        sc.Stop();
                                        stopSent = true;
                                    }
                                    // The loop has no timeout, so it waits for as long as the
                                    // service stays listed and not Stopped.
                                    Thread.Sleep(100);
                                }
                                else
                                {
                                    return;
                                }
                            }
                        }
                        // A service that drops out of the list, for example after deletion, also
                        // ends the wait.
                        if (!found)
                        {
                            return;
                        }
                    }
                }
            }
        }

        #region 公共方法UnInstallService()卸载服务
        /// <summary>
        /// 卸载服务
        /// </summary>
        /// <param name="svcName">服务名</param>
        /// <returns>服务是否成功卸载</returns>
        public static bool UnInstallService(string svcName)
        {
            // The service is stopped first, because deletion only completes once the service has
            // stopped and its handles are closed.
            StopService(svcName);
            // The manager is opened with write access. If that open fails, no service handle is
            // requested and false is returned.
            int GENERIC_WRITE = 0x40000000;
            //打开服务控制管理器
            IntPtr sc_handle = OpenSCManager(null, null, GENERIC_WRITE);
            if (sc_handle.ToInt32() != 0)
            {
                // DeleteService needs the DELETE access right on the service handle.
                int DELETE = 0x10000;
                //打开服务
                IntPtr sv_handle = OpenService(sc_handle, svcName, (uint)DELETE);
                // A zero handle means the service is missing or the DELETE right was refused.
                if (sv_handle.ToInt32() == 0)
                {
                    CloseServiceHandle(sc_handle);
                    return false;
                }
                //删除服务
                int i = DeleteService(sv_handle);
                // Nonzero means the service was marked for deletion.
                if (i != 0)
                {
                    // DeleteService only marks the service, and closing this handle lets the
                    // removal finish once no other handle to it is open.
                    CloseServiceHandle(sv_handle);
                    CloseServiceHandle(sc_handle);
                    return true;
                }
                else
                {
                    CloseServiceHandle(sv_handle);
                    CloseServiceHandle(sc_handle);
                    return false;
                }
            }
            return false;
        }

        #endregion
    }
}
