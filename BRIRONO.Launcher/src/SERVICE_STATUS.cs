/*
 * Seven 32-bit ints kept in declaration order by sequential layout, so P/Invoke copies a native
 * service status record into them field for field.
 */
using System.Runtime.InteropServices;

namespace BRIRONO.Launcher
{
    /// <summary>
    /// 服务状态，与 QueryServiceStatus 的 SERVICE_STATUS 布局一致
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_STATUS
    {
        public int serviceType;
        public int currentState;
        public int controlsAccepted;
        public int win32ExitCode;
        public int serviceSpecificExitCode;
        public int checkPoint;
        public int waitHint;
    }
}
