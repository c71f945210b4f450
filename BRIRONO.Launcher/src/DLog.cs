/*
 * Appends timestamped debug lines to launcher_debug.log beside the executable, but only while
 * UpgradeManage.Option.Debug is set. A single instance is created on first use and writes a START
 * marker. The static Write call forwards each message to that instance, and any I/O failure is
 * passed on to ELog.
 */
using System;
using System.IO;
using System.Text;
using System.Resources;
using System.Windows.Forms;

namespace BRIRONO.Launcher
{
	internal class DLog
	{
		#region パブリック

		//シングルトンで動くように変更
		public static DLog Instance
		{
			get
			{
				// Double-checked locking: the outer test skips the lock once the instance exists,
				// and the inner test stops two racing threads from each creating one.
				if (_instance == null)
				{
					lock (singletonObj)
						if (_instance == null)
							_instance = new DLog();
				}

				return _instance;
			}
		}

		public static void Write(string debugInfo)
		{
			Instance.WriteLog(debugInfo);
		}

		#endregion

		#region プライベート

		private DLog()
		{
			WriteLog(STARTINFO);
		}

		private void WriteLog(string debugInfo)
		{
			if (UpgradeManage.Option.Debug)
			{
				try
				{
					// OpenOrCreate plus the seek to the end makes each write an append, in the
					// system ANSI code page.
					using (FileStream file = new FileStream(DEBUGLOG, FileMode.OpenOrCreate, FileAccess.Write))
					using (StreamWriter writer = new StreamWriter(file, System.Text.Encoding.Default))
					{
						writer.BaseStream.Seek(0, SeekOrigin.End);
						writer.WriteLine(string.Format("{0} : {1}", DateTime.Now.ToString("g"), debugInfo));
						writer.Flush();
					}
				}
				catch (Exception ex)
				{
					ELog.Write(ex.Message);
				}
			}
		}

		private static DLog _instance;

		private static object singletonObj = new object();

		private static string DEBUGLOG = Path.Combine(Application.StartupPath, "launcher_debug.log");
		private static string STARTINFO = @"-------------------START-------------------";

		#endregion
	}
}
