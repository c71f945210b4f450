using System;

namespace BRIRONO.Launcher
{
    class ShortcutArgs
    {
        /// <summary>
        /// 快捷方式路径包括文件名 带.lnk后缀
        /// </summary>
        private string m_LinkPath;
        /// <summary>
        /// After any assignment the stored path ends in .lnk. Until one is made it stays null.
        /// </summary>
        public string LinkPath
        {
            get
            {
                return m_LinkPath;
            }
            set
            {
                // The suffix check ignores case, so "App.LNK" is kept unchanged and "App" becomes
                // "App.lnk". A null value throws here.
                if (value.EndsWith(".lnk", StringComparison.CurrentCultureIgnoreCase))
                {
                    m_LinkPath = value;
                }
                else
                {
                    m_LinkPath = value + ".lnk";
                }
            }
        }

        /// <summary>
        /// 快捷方式指向路径 带.exe后缀
        /// </summary>
        public string TargetPath { set; get; }

        /// <summary>
        /// 快捷键启动参数
        /// </summary>
        public string Arguments { set; get; }

        /// <summary>
        /// 快捷方式描述
        /// </summary>
        public string Description { set; get; }

        /// <summary>
        /// 工作目录
        /// </summary>
        public string WorkingDirectory { set; get; }

        /// <summary>
        /// 图标路径：带文件名和索引
        /// </summary>
        public string IconLocation { set; get; }

        /// <summary>
        /// 窗口类型,1正常 3最大化 7最小化
        /// </summary>
        public int WindowStyle { set; get; }
    }
}
