/*
 * Reads the "minor" entries of an update XML and queues each file whose installed copy is missing
 * or whose MD5 differs. A background thread then runs three stages that hand entries along through
 * three queues: download each archive, check its hash, unzip it and check the extracted hash, then
 * copy the result into the run folder. Each of the first two stages goes on only if every queued
 * entry reached its end (count equal to mCount). The install bar gets 80, then 10, then 10 parts
 * per file before it is set to 100. Cancel sets a flag that the loop and download handlers check.
 * All UI updates from the worker go through Invoke.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Policy;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace BRIRONO.Launcher
{
	public class WebInstallerFrm : Form
	{
		/// <summary>
		/// Path of the update XML, taken from LauncherConfig at construction.
		/// </summary>
		private string mPath;

		/// <summary>
		/// Base URL; each entry's URL is this plus name plus ".urd" with no separator added, so it
		/// must end with one.
		/// </summary>
		private string mDownloadUrl;

		/// <summary>
		/// Entries whose installed file is missing or stale, waiting to be downloaded.
		/// </summary>
		private Queue<DownloadFile> mDownloadList;

		/// <summary>
		/// Downloaded entries waiting for hash checks and extraction.
		/// </summary>
		private Queue<DownloadFile> mUnzipFileList;

		/// <summary>
		/// Entries whose extracted file matched its hash, waiting to be copied.
		/// </summary>
		private Queue<DownloadFile> mCopyList;

		private bool mIsCancel;

		private AutoResetEvent autoEvent;

		/// <summary>
		/// Number of entries needing an update, used as the progress divisor and as the count each
		/// stage must reach. When it is 0, every stage is skipped and the update goes straight to
		/// completion.
		/// </summary>
		private int mCount;

		private IContainer components = null;

		private Label lblFileName;

		private Label lblProgress;

		private Label lblInstallProgress;

		private ProgressBar pbInstall;

		private ProgressBar pbDownload;

		private Label lblDownloadFile;

		private Button btnCancel;

		public WebInstallerFrm(string downloadUrl)
		{
			this.mPath = LauncherConfig.UpdateXml;
			this.mDownloadUrl = downloadUrl;
			this.InitializeComponent();
		}

		/// <summary>
		/// Resets all queues and fills the download queue from the XML. A missing "minor" node, or
		/// a child without the name, zipmd5 or unzipmd5 attribute, throws here.
		/// </summary>
		public void Start(string configUrl)
		{
			this.mIsCancel = false;
			this.mDownloadList = new Queue<DownloadFile>();
			this.mUnzipFileList = new Queue<DownloadFile>();
			this.mCopyList = new Queue<DownloadFile>();
			this.autoEvent = new AutoResetEvent(true);
			string upgradePath = LauncherConfig.UpgradePath;
			XmlDocument xmlDocument = new XmlDocument();
			// Keeps external entities and DTDs from being fetched while loading.
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(configUrl);
			XmlElement documentElement = xmlDocument.DocumentElement;
			XmlNodeList childNodes = documentElement.SelectSingleNode("minor").ChildNodes;
			for (int i = 0; i < childNodes.Count; i++)
			{
				string rMd5 = childNodes[i].Attributes["unzipmd5"].Value;
				string rZmd5 = childNodes[i].Attributes["zipmd5"].Value;
				string fName = childNodes[i].Attributes["name"].Value;
				// For example, name "bin/a.dll" gives upgrade/bin/a.dll.urd as the archive,
				// upgrade/bin/a.dll as the extracted file, and base + "bin/a.dll.urd" as the URL.
				string zipFileName = Path.Combine(upgradePath, fName + ".urd");
				string unZipFileName = Path.Combine(upgradePath, fName);
				string originPath = Path.Combine(LauncherConfig.AppRunPath, fName);
				// The hash is Base64, so the XML must hold Base64 digests. An unreadable file
				// hashes to an empty string and is queued.
				if (!File.Exists(originPath) || WebInstallerFrm.HashFileByMD5(originPath) != rMd5)
				{
					DownloadFile item = new DownloadFile
					{
						Url = this.mDownloadUrl + fName + ".urd",
						ZipFileName = zipFileName,
						FileName = fName,
						UnZipFileName = unZipFileName,
						ZipMD5 = rZmd5,
						UnZipMD5 = rMd5
					};
					this.mDownloadList.Enqueue(item);
				}
			}
			this.mCount = this.mDownloadList.Count;
			this.pbInstall.Maximum = 100;
			this.pbInstall.Value = 0;
			// A background thread, so an open download does not keep the process alive after the
			// form closes.
			new Thread(new ThreadStart(this.DownloadFile))
			{
				Name = "下载文件",
				IsBackground = true
			}.Start();
		}

		/// <summary>
		/// Worker body: the download, verify/unzip and copy stages run in order on this thread.
		/// </summary>
		private void DownloadFile()
		{
			while (!this.mIsCancel)
			{
				DownloadFile downloadFile = null;
				if (this.mDownloadList.Count > 0)
				{
					downloadFile = this.mDownloadList.Dequeue();
				}
				if (downloadFile != null)
				{
					Downloader downloader = new Downloader(downloadFile.ZipFileName);
					downloader.DownloadProgressChangedEvent += this.downloader_DownloadProgressChangedEvent;
					downloader.DownloadProgressComplatedEvent += this.downloader_DownloadProgressComplatedEvent;
					downloader.DownloadProgressStartedEvent += this.downloader_DownloadProgressStartedEvent;
					// The archive is written to a .tmp file; the completion handler renames it to
					// ZipFileName.
					FileStream destination = new FileStream(downloadFile.ZipFileName + ".tmp", FileMode.Create);
					downloader.DownloadFile(destination, downloadFile.Url, 0L, downloadFile.ZipFileName);
					this.mUnzipFileList.Enqueue(downloadFile);
				}
				// Stops once the queue is drained; the loop condition also stops it on cancel.
				if (this.mDownloadList.Count <= 0)
				{
					break;
				}
			}
			// A cancel or a lost entry ends the worker here with no message.
			if (this.mIsCancel || this.mUnzipFileList.Count != this.mCount)
			{
				return;
			}
			do
			{
				DownloadFile downloadFile = null;
				if (this.mUnzipFileList.Count > 0)
				{
					downloadFile = this.mUnzipFileList.Dequeue();
				}
				if (downloadFile != null)
				{
					// An archive with a wrong hash is skipped silently. It never reaches the copy
					// queue, so the count check below reports failure.
					if (WebInstallerFrm.HashFileByMD5(downloadFile.ZipFileName) == downloadFile.ZipMD5)
					{
						this.UnzipFile(downloadFile.ZipFileName, LauncherConfig.UpgradePath);
						if (WebInstallerFrm.HashFileByMD5(downloadFile.UnZipFileName) == downloadFile.UnZipMD5)
						{
							DLog.Write(string.Format("[DownloadMinor]{0}下载成功", downloadFile.FileName));
							this.Invoke(new MethodInvoker(delegate
							{
								// Integer division: with mCount = 3 each file adds 3, and above 10
								// files it adds 0. Setting the bar to 100 at the end covers the
								// rounding.
								this.pbInstall.Value += 10 / this.mCount;
							}));
							this.mCopyList.Enqueue(downloadFile);
						}
						else
						{
							DLog.Write(string.Format("[DownloadMinor]{0}下载失败", downloadFile.ZipFileName));
						}
					}
				}
			}
			while (this.mUnzipFileList.Count > 0);
			if (this.mCopyList.Count != this.mCount)
			{
				// Any entry that failed verification aborts the whole update before anything is
				// copied.
				MessageBox.Show("更新失败，请重试！");
				this.Invoke(new MethodInvoker(delegate
				{
					this.Close();
				}));
				return;
			}
			do
			{
				DownloadFile downloadFile = null;
				if (this.mCopyList.Count > 0)
				{
					downloadFile = this.mCopyList.Dequeue();
				}
				if (downloadFile != null)
				{
					// The bar is bumped once per file; a missing source file is not detected here.
					WebInstallerFrm.CopyFile(LauncherConfig.UpgradePath, LauncherConfig.AppRunPath, downloadFile);
					this.Invoke(new MethodInvoker(delegate
					{
						this.pbInstall.Value += 10 / this.mCount;
					}));
				}
			}
			while (this.mCopyList.Count > 0);
			this.Invoke(new MethodInvoker(delegate
			{
				this.pbInstall.Value = 100;
			}));
			// Empties the upgrade folder tree of files; the folders themselves remain.
			this.DeleteDir(LauncherConfig.UpgradePath);
			MessageBox.Show("更新完成", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			// Shows the release notes before the client starts.
			this.OpenNotePad();
			try
			{
				Process.Start(LauncherConfig.MainExe);
				DLog.Write("启动客户端");
			}
			catch (Exception ex)
			{
				ELog.Write("启动客户端 Exception" + ex.Message);
			}
			this.Invoke(new MethodInvoker(delegate
			{
				this.Close();
			}));
		}

		/// <summary>
		/// Reads the shortcuts section of the update XML and replaces the desktop and start-menu
		/// links with new ones that point at Launcher.exe in the run folder. Always returns false.
		/// </summary>
		private bool ChangeShortcut()
		{
			DLog.Write("开始替换快捷方式");
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(LauncherConfig.UpdateXml);
			XmlElement documentElement = xmlDocument.DocumentElement;
			XmlNode shortcutsNode = documentElement.SelectSingleNode("/AutoUpdater/shortcuts");
			string desktopPath = "";
			string startMenuPath = "";
			if (shortcutsNode.HasChildNodes)
			{
				XmlNode desktopNode = shortcutsNode.SelectSingleNode("desktop/lnk");
				if (desktopNode != null)
				{
					DLog.Write("开始修改桌面快捷方式");
					string iconPath = desktopNode.Attributes["icon"].Value;
					string linkName = desktopNode.Attributes["title"].Value;
					string pLinkName = desktopNode.Attributes["previous"].Value;
					string args = desktopNode.Attributes["args"].Value;
					// Under HKLM shell folders, the last value name containing "Desktop" or
					// "Programs" supplies each path.
					RegistryKey registryKey = this.OpenRegistryPath(Registry.LocalMachine, "/software/microsoft/windows/currentversion/explorer/shell folders");
					if (registryKey != null)
					{
						string[] valueNames = registryKey.GetValueNames();
						foreach (string v in valueNames)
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
					}
					if (!string.IsNullOrEmpty(desktopPath))
					{
						// The shortcut named by "previous" is removed before the new one is made.
						// ",0" selects the first icon in the main executable.
						Shortcut.DeleteShortcut(desktopPath, pLinkName);
						DLog.Write("删除旧的快捷方式");
						ShortcutArgs shortcutArgs = new ShortcutArgs
						{
							LinkPath = Path.Combine(desktopPath, linkName),
							Description = "",
							IconLocation = LauncherConfig.MainExe + ",0",
							TargetPath = Path.Combine(LauncherConfig.AppRunPath, "Launcher.exe"),
							Arguments = args,
							WindowStyle = 1,
							WorkingDirectory = LauncherConfig.AppRunPath
						};
						Shortcut.CreateLnk(shortcutArgs);
					}
					else
					{
						DLog.Write("destop路径为空");
					}
				}
				XmlNode groupNode = shortcutsNode.SelectSingleNode("group/lnk");
				if (groupNode != null)
				{
					DLog.Write("开始替换开始菜单中的快捷方式");
					string linkName = groupNode.Attributes["title"].Value;
					string args = groupNode.Attributes["args"].Value;
					string iconPath = groupNode.Attributes["icon"].Value;
					string pLinkName = groupNode.Attributes["previous"].Value;
					// startMenuPath comes only from the desktop branch's registry scan, so without
					// a desktop node this branch logs an empty path.
					this.OpenRegistryPath(Registry.LocalMachine, "/software/microsoft/windows/currentversion/explorer/shell folders");
					if (!string.IsNullOrEmpty(startMenuPath))
					{
						Shortcut.DeleteShortcut(startMenuPath, pLinkName);
						ShortcutArgs shortcutArgs = new ShortcutArgs
						{
							LinkPath = Path.Combine(startMenuPath, linkName),
							IconLocation = LauncherConfig.MainExe + ",0",
							TargetPath = Path.Combine(LauncherConfig.AppRunPath, "Launcher.exe"),
							Arguments = args,
							WindowStyle = 1,
							WorkingDirectory = LauncherConfig.AppRunPath
						};
						Shortcut.CreateLnk(shortcutArgs);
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
		/// Opens a slash-separated key path one segment at a time, read-only. The first character
		/// is dropped and a trailing "/" is added, so "/a/b" becomes "a/b/" and opens a, then b. A
		/// missing segment makes OpenSubKey return null, and the next step throws.
		/// </summary>
		private RegistryKey OpenRegistryPath(RegistryKey root, string s)
		{
			s = s.Remove(0, 1) + "/";
			while (s.IndexOf("/") != -1)
			{
				root = root.OpenSubKey(s.Substring(0, s.IndexOf("/")));
				s = s.Remove(0, s.IndexOf("/") + 1);
			}
			return root;
		}

		/// <summary>
		/// Renames updateinfo.txt to the localized notes name, replacing any earlier copy, and
		/// opens it in Notepad. Nothing happens if there are no notes.
		/// </summary>
		private void OpenNotePad()
		{
			string sourceFile = Path.Combine(LauncherConfig.AppRunPath, "updateinfo.txt");
			string targetFile = Path.Combine(LauncherConfig.AppRunPath, "更新说明.txt");
			if (File.Exists(sourceFile))
			{
				if (File.Exists(targetFile))
				{
					File.Delete(targetFile);
				}
				File.Move(sourceFile, targetFile);
				Process.Start(new ProcessStartInfo
				{
					FileName = "notepad",
					UseShellExecute = false,
					Arguments = targetFile
				});
			}
		}

		/// <summary>
		/// The source uses only the file-name part, but the target keeps the relative path. For
		/// example, "bin/a.dll" copies upgrade/a.dll to run/bin/a.dll, creating bin if needed and
		/// overwriting. A missing source is skipped.
		/// </summary>
		private static void CopyFile(string sourceDir, string desDir, DownloadFile file)
		{
			string source = Path.Combine(sourceDir, Path.GetFileName(file.FileName));
			string target = Path.Combine(desDir, file.FileName);
			string targetDir = Path.GetDirectoryName(target);
			if (!Directory.Exists(targetDir))
			{
				Directory.CreateDirectory(targetDir);
			}
			if (File.Exists(source))
			{
				File.Copy(source, target, true);
			}
		}

		/// <summary>
		/// UserState carries the archive path. On success the .tmp file takes its place and the bar
		/// gains 80/mCount. On error the whole application exits.
		/// </summary>
		private void downloader_DownloadProgressComplatedEvent(object sender, DownloadFileProgressChangedEventArgs e)
		{
			if (this.mIsCancel)
			{
				return;
			}
			if (e.Error == null)
			{
				this.Invoke(new MethodInvoker(delegate
				{
					// An archive left by an earlier, interrupted update is replaced.
					File.Delete(e.UserState.ToString());
					File.Move(e.UserState.ToString() + ".tmp", e.UserState.ToString());
					this.pbInstall.Value += 80 / this.mCount;
				}));
				return;
			}
			MessageBox.Show("更新失败，请重试！");
			Application.Exit();
		}

		/// <summary>
		/// During a cancel, the next progress report stops the active download.
		/// </summary>
		private void downloader_DownloadProgressChangedEvent(object sender, DownloadFileProgressChangedEventArgs e)
		{
			if (this.mIsCancel)
			{
				((Downloader)sender).CancelDownload(true);
				return;
			}
			this.Invoke(new MethodInvoker(delegate
			{
				this.pbDownload.Value = e.Progress;
			}));
		}

		private void downloader_DownloadProgressStartedEvent(object sender, DownloadFileProgressChangedEventArgs e)
		{
			this.Invoke(new MethodInvoker(delegate
			{
				this.lblDownloadFile.Text = Path.GetFileName(e.UserState.ToString());
			}));
		}

		/// <summary>
		/// The worker sees the flag only between files; closing the form ends the background
		/// thread.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.mIsCancel = true;
			this.Close();
		}

		/// <summary>
		/// Returns the Base64 MD5 of the file, or string.Empty if the file cannot be opened or
		/// read.
		/// </summary>
		public static string HashFileByMD5(string filePath)
		{
			string result = string.Empty;
			try
			{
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
		/// Deletes files depth-first. An exception stops only the current level and is logged.
		/// </summary>
		private void DeleteDir(string dir)
		{
			try
			{
				string[] directories = Directory.GetDirectories(dir);
				string[] files = Directory.GetFiles(dir);
				foreach (string file in files)
				{
					File.Delete(file);
				}
				foreach (string d in directories)
				{
					this.DeleteDir(d);
				}
			}
			catch (Exception ex)
			{
				ELog.Write("[DeleteDir]删除文件时出错" + ex.Message);
			}
		}

		/// <summary>
		/// Entries whose resolved path falls outside destPath are logged and skipped, so names like
		/// "..\x.dll" cannot write elsewhere.
		/// </summary>
		private void UnzipFile(string zipFileFullPath, string destPath)
		{
			using (ZipStorer zipStorer = ZipStorer.Open(zipFileFullPath, FileAccess.Read))
			{
				foreach (ZipStorer.ZipFileEntry entry in zipStorer.ReadCentralDir())
				{
					string unzipFilePath = Path.Combine(destPath, entry.FilenameInZip);
					if (!WebInstallerFrm.IsInsideFolder(destPath, unzipFilePath))
					{
						DLog.Write(string.Format("[UnzipFile]跳过无效路径{0}", entry.FilenameInZip));
						continue;
					}
					zipStorer.ExtractFile(entry, unzipFilePath);
				}
			}
		}

		private static bool IsInsideFolder(string baseDir, string path)
		{
			string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Starts the update when the form first loads, using the configured update XML.
		/// </summary>
		private void WebInstallerFrm_Load(object sender, EventArgs e)
		{
			this.Start(LauncherConfig.UpdateXml);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// Designer layout: two labelled progress bars, the current file label and Cancel. It also
		/// wires the Load and Click handlers and loads the icon from resources.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(WebInstallerFrm));
			this.lblFileName = new Label();
			this.lblProgress = new Label();
			this.lblInstallProgress = new Label();
			this.pbInstall = new ProgressBar();
			this.pbDownload = new ProgressBar();
			this.lblDownloadFile = new Label();
			this.btnCancel = new Button();
			base.SuspendLayout();
			this.lblFileName.AutoSize = true;
			this.lblFileName.Location = new Point(28, 41);
			this.lblFileName.Name = "lblFileName";
			this.lblFileName.Size = new Size(65, 12);
			this.lblFileName.TabIndex = 0;
			this.lblFileName.Text = "正在下载：";
			this.lblProgress.AutoSize = true;
			this.lblProgress.Location = new Point(28, 76);
			this.lblProgress.Name = "lblProgress";
			this.lblProgress.Size = new Size(65, 12);
			this.lblProgress.TabIndex = 1;
			this.lblProgress.Text = "下载进度：";
			this.lblInstallProgress.AutoSize = true;
			this.lblInstallProgress.Location = new Point(28, 111);
			this.lblInstallProgress.Name = "lblInstallProgress";
			this.lblInstallProgress.Size = new Size(65, 12);
			this.lblInstallProgress.TabIndex = 2;
			this.lblInstallProgress.Text = "安装进度：";
			this.pbInstall.Location = new Point(99, 107);
			this.pbInstall.Name = "pbInstall";
			this.pbInstall.Size = new Size(313, 23);
			this.pbInstall.TabIndex = 3;
			this.pbDownload.Location = new Point(99, 71);
			this.pbDownload.Name = "pbDownload";
			this.pbDownload.Size = new Size(313, 23);
			this.pbDownload.TabIndex = 4;
			this.lblDownloadFile.AutoSize = true;
			this.lblDownloadFile.Location = new Point(100, 40);
			this.lblDownloadFile.Name = "lblDownloadFile";
			this.lblDownloadFile.Size = new Size(53, 12);
			this.lblDownloadFile.TabIndex = 5;
			this.lblDownloadFile.Text = "3Gstaion";
			this.btnCancel.Location = new Point(332, 154);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new Size(75, 23);
			this.btnCancel.TabIndex = 6;
			this.btnCancel.Text = "取消";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
			base.AutoScaleDimensions = new SizeF(6f, 12f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.ClientSize = new Size(431, 194);
			base.Controls.Add(this.btnCancel);
			base.Controls.Add(this.lblDownloadFile);
			base.Controls.Add(this.pbDownload);
			base.Controls.Add(this.pbInstall);
			base.Controls.Add(this.lblInstallProgress);
			base.Controls.Add(this.lblProgress);
			base.Controls.Add(this.lblFileName);
			base.FormBorderStyle = FormBorderStyle.FixedSingle;
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.MinimizeBox = false;
			base.Name = "WebInstallerFrm";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "在线安装";
			base.Load += new EventHandler(this.WebInstallerFrm_Load);
			base.ResumeLayout(false);
			base.PerformLayout();
		}
	}
}
