/*
 * Parses command-line arguments into four flags and an optional config path.
 */
using System;

namespace BRIRONO.Launcher
{
    class Options
    {
        private bool mDebug;
        private bool mDev;
        private bool mSync;
        private bool mWithGUI;

        /// <summary>
        /// Unknown arguments are ignored and the method always returns true. A flag given twice
        /// simply stays set.
        /// </summary>
        public bool Parse(String[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // Each flag takes its long form, and debug and dev also accept a bare word: debug
                // or test.
                if (args[i].Equals("--debug") || args[i].Equals("debug"))
                {
                    mDebug = true;
                }
                else if (args[i].Equals("--dev") || args[i].Equals("test"))
                {                    
                    mDev = true;
                }
                else if (args[i].Equals("--sync"))
                {
                    mSync = true;
                }
                else if (args[i].Equals("--with-gui"))
                {
                    mWithGUI = true;
                }
                else if (args[i].Equals("--config") && (i+1)<args.Length)
                {
                    mConfig = args[i + 1];
                }

            }

            return true;
        }

        public bool Debug
        {
            get
            {
                return mDebug;
            }
        }

        public bool DevUpgrade
        {
            get
            {
                return mDev;
            }
        }

        public bool Sync
        {
            get
            {
                return mSync;
            }
        }

        public bool WithGUI
        {
            get
            {
                return mWithGUI;
            }
            set
            {
                mWithGUI = value;
            }
        }

        public string ConfigFile
        {
            get
            {
                return mConfig;
            }
        }

        /// <summary>
        /// Empty rather than null when no --config is given.
        /// </summary>
        private string mConfig = String.Empty;
    }
}
