/*
 * Appends timestamped lines to launcher_error.log beside the executable, whether or not debug is
 * on. A single instance is created on first use and writes a START marker, and Write forwards each
 * message to it.
 */
using System;
using System.IO;
using System.Resources;
using System.Windows.Forms;

namespace BRIRONO.Launcher
{
	internal class ELog
	{
		#region パブリック

		//シングルトンで動くように変更
		public static ELog Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (singletonObj)
						if (_instance == null)
							_instance = new ELog();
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

		private ELog()
		{
			WriteLog(STARTINFO);
		}

		private void WriteLog(string debugInfo)
		{
			// The writer uses the StreamWriter default of UTF-8. FileShare.ReadWrite lets other
			// open handles share the file. Every failure is swallowed, so writing here never
			// throws.
			try
			{
				using (StreamWriter writer = new StreamWriter(new FileStream(ErrLOG, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)))
				{
					writer.BaseStream.Seek(0, SeekOrigin.End);
					writer.WriteLine(string.Format("{0} : {1}", DateTime.Now.ToString("g"), debugInfo));
				}
			}
			catch (Exception)
			{ }
		}

		private static ELog _instance;

		private static object singletonObj = new object();

		private static string ErrLOG = Path.Combine(Application.StartupPath, "launcher_error.log");
		private static string STARTINFO = @"-------------------START-------------------";
		private static string ENDINFO = @"--------------------END--------------------";

		#endregion
	}
}
