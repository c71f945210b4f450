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
		private string mPath;

		private string mDownloadUrl;

		private Queue<DownloadFile> mDownloadList;

		private Queue<DownloadFile> mUnzipFileList;

		private Queue<DownloadFile> mCopyList;

		private bool mIsCancel;

		private AutoResetEvent autoEvent;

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

		public void Start(string configUrl)
		{
			this.mIsCancel = false;
			this.mDownloadList = new Queue<DownloadFile>();
			this.mUnzipFileList = new Queue<DownloadFile>();
			this.mCopyList = new Queue<DownloadFile>();
			this.autoEvent = new AutoResetEvent(true);
			string upgradePath = LauncherConfig.UpgradePath;
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(configUrl);
			XmlElement documentElement = xmlDocument.DocumentElement;
			documentElement.SelectSingleNode("minor");
			XmlNodeList childNodes = documentElement.SelectSingleNode("minor").ChildNodes;
			for (int i = 0; i < childNodes.Count; i++)
			{
				string value = childNodes[i].Attributes["unzipmd5"].Value;
				string value2 = childNodes[i].Attributes["zipmd5"].Value;
				string value3 = childNodes[i].Attributes["name"].Value;
				string zipFileName = Path.Combine(upgradePath, value3 + ".urd");
				string unZipFileName = Path.Combine(upgradePath, value3);
				string path = Path.Combine(LauncherConfig.AppRunPath, value3);
				if (!File.Exists(path) || !(WebInstallerFrm.HashFileByMD5(path) == value))
				{
					DownloadFile item = new DownloadFile
					{
						Url = this.mDownloadUrl + value3 + ".urd",
						ZipFileName = zipFileName,
						FileName = value3,
						UnZipFileName = unZipFileName,
						ZipMD5 = value2,
						UnZipMD5 = value
					};
					this.mDownloadList.Enqueue(item);
				}
			}
			this.mCount = this.mDownloadList.Count;
			this.pbInstall.Maximum = 100;
			this.pbInstall.Value = 0;
			new Thread(new ThreadStart(this.DownloadFile))
			{
				Name = "下载文件",
				IsBackground = true
			}.Start();
		}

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
					FileStream destination = new FileStream(downloadFile.ZipFileName + ".tmp", FileMode.Create);
					downloader.DownloadFile(destination, downloadFile.Url, 0L, downloadFile.ZipFileName);
					this.mUnzipFileList.Enqueue(downloadFile);
				}
				if (this.mDownloadList.Count <= 0)
				{
					break;
				}
			}
			if (this.mIsCancel || this.mUnzipFileList.Count != this.mCount)
			{
				return;
			}
			do
			{
				DownloadFile downloadFile2 = null;
				if (this.mUnzipFileList.Count > 0)
				{
					downloadFile2 = this.mUnzipFileList.Dequeue();
				}
				if (downloadFile2 != null)
				{
					if (WebInstallerFrm.HashFileByMD5(downloadFile2.ZipFileName) == downloadFile2.ZipMD5)
					{
						this.UnzipFile(downloadFile2.ZipFileName, LauncherConfig.UpgradePath);
						if (WebInstallerFrm.HashFileByMD5(downloadFile2.UnZipFileName) == downloadFile2.UnZipMD5)
						{
							DLog.Write(string.Format("[DownloadMinor]{0}下载成功", downloadFile2.FileName));
							MethodInvoker method = delegate
							{
								this.pbInstall.Value += 10 / this.mCount;
							};
							this.Invoke(method);
							this.mCopyList.Enqueue(downloadFile2);
						}
						else
						{
							DLog.Write(string.Format("[DownloadMinor]{0}下载失败", downloadFile2.ZipFileName));
						}
					}
				}
			}
			while (this.mUnzipFileList.Count > 0);
			if (this.mCopyList.Count != this.mCount)
			{
				MessageBox.Show("更新失败，请重试！");
				this.Invoke(new MethodInvoker(delegate
				{
					this.Close();
				}));
				return;
			}
			do
			{
				DownloadFile downloadFile3 = null;
				if (this.mCopyList.Count > 0)
				{
					downloadFile3 = this.mCopyList.Dequeue();
				}
				if (downloadFile3 != null)
				{
					WebInstallerFrm.CopyFile(LauncherConfig.UpgradePath, LauncherConfig.AppRunPath, downloadFile3);
					MethodInvoker method2 = delegate
					{
						this.pbInstall.Value += 10 / this.mCount;
					};
					this.Invoke(method2);
				}
			}
			while (this.mCopyList.Count > 0);
			this.Invoke(new MethodInvoker(delegate
			{
				this.pbInstall.Value = 100;
			}));
			this.DeleteDir(LauncherConfig.UpgradePath);
			MessageBox.Show("更新完成", "提示", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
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

		private bool ChangeShortcut()
		{
			DLog.Write("开始替换快捷方式");
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.XmlResolver = null;
			xmlDocument.Load(LauncherConfig.UpdateXml);
			XmlElement documentElement = xmlDocument.DocumentElement;
			XmlNode xmlNode = documentElement.SelectSingleNode("/AutoUpdater/shortcuts");
			string path = "";
			string path2 = "";
			if (xmlNode.HasChildNodes)
			{
				XmlNode xmlNode2 = xmlNode.SelectSingleNode("desktop/lnk");
				if (xmlNode2 != null)
				{
					DLog.Write("开始修改桌面快捷方式");
					string value = xmlNode2.Attributes["icon"].Value;
					string value2 = xmlNode2.Attributes["title"].Value;
					string value3 = xmlNode2.Attributes["previous"].Value;
					string value4 = xmlNode2.Attributes["args"].Value;
					RegistryKey registryKey = this.OpenRegistryPath(Registry.LocalMachine, "/software/microsoft/windows/currentversion/explorer/shell folders");
					if (registryKey != null)
					{
						string[] valueNames = registryKey.GetValueNames();
						foreach (string text in valueNames)
						{
							if (text.Contains("Desktop"))
							{
								path = registryKey.GetValue(text).ToString();
							}
							if (text.Contains("Programs"))
							{
								path2 = registryKey.GetValue(text).ToString();
							}
						}
					}
					if (!string.IsNullOrEmpty(path))
					{
						Shortcut.DeleteShortcut(path, value3);
						DLog.Write("删除旧的快捷方式");
						ShortcutArgs shortcutArgs = new ShortcutArgs
						{
							LinkPath = Path.Combine(path, value2),
							Description = "",
							IconLocation = LauncherConfig.MainExe + ",0",
							TargetPath = Path.Combine(LauncherConfig.AppRunPath, "Launcher.exe"),
							Arguments = value4,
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
				XmlNode xmlNode3 = xmlNode.SelectSingleNode("group/lnk");
				if (xmlNode3 != null)
				{
					DLog.Write("开始替换开始菜单中的快捷方式");
					string value5 = xmlNode3.Attributes["title"].Value;
					string value6 = xmlNode3.Attributes["args"].Value;
					string text2 = xmlNode3.Attributes["icon"].Value;
					string value7 = xmlNode3.Attributes["previous"].Value;
					this.OpenRegistryPath(Registry.LocalMachine, "/software/microsoft/windows/currentversion/explorer/shell folders");
					if (!string.IsNullOrEmpty(path2))
					{
						Shortcut.DeleteShortcut(path2, value7);
						ShortcutArgs shortcutArgs2 = new ShortcutArgs
						{
							LinkPath = Path.Combine(path2, value5),
							IconLocation = LauncherConfig.MainExe + ",0",
							TargetPath = Path.Combine(LauncherConfig.AppRunPath, "Launcher.exe"),
							Arguments = value6,
							WindowStyle = 1,
							WorkingDirectory = LauncherConfig.AppRunPath
						};
						Shortcut.CreateLnk(shortcutArgs2);
					}
					else
					{
						DLog.Write("startmenu 路径为空");
					}
				}
			}
			return false;
		}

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

		private void OpenNotePad()
		{
			string text = Path.Combine(LauncherConfig.AppRunPath, "updateinfo.txt");
			string text2 = Path.Combine(LauncherConfig.AppRunPath, "更新说明.txt");
			if (File.Exists(text))
			{
				if (File.Exists(text2))
				{
					File.Delete(text2);
				}
				File.Move(text, text2);
				Process.Start(new ProcessStartInfo
				{
					FileName = "notepad",
					UseShellExecute = false,
					Arguments = text2
				});
			}
		}

		private static void CopyFile(string sourceDir, string desDir, DownloadFile file)
		{
			string executablePath = Application.ExecutablePath;
			string sourceFileName = Path.Combine(sourceDir, Path.GetFileName(file.FileName));
			string text = Path.Combine(desDir, file.FileName);
			string directoryName = Path.GetDirectoryName(text);
			if (!Directory.Exists(directoryName))
			{
				Directory.CreateDirectory(directoryName);
			}
			if (File.Exists(sourceFileName))
			{
				File.Copy(sourceFileName, text, true);
			}
		}

		private void downloader_DownloadProgressComplatedEvent(object sender, DownloadFileProgressChangedEventArgs e)
		{
			if (this.mIsCancel)
			{
				return;
			}
			if (e.Error == null)
			{
				MethodInvoker method = delegate
				{
					// An archive left by an earlier, interrupted update is replaced.
					File.Delete(e.UserState.ToString());
					File.Move(e.UserState.ToString() + ".tmp", e.UserState.ToString());
					this.pbInstall.Value += 80 / this.mCount;
				};
				this.Invoke(method);
				return;
			}
			MessageBox.Show("更新失败，请重试！");
			Application.Exit();
		}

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

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.mIsCancel = true;
			this.Close();
		}

		public static string HashFileByMD5(string filePath)
		{
			string result = string.Empty;
			try
			{
				using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
				{
					MD5CryptoServiceProvider mD5CryptoServiceProvider = new MD5CryptoServiceProvider();
					result = Convert.ToBase64String(mD5CryptoServiceProvider.ComputeHash(stream));
					mD5CryptoServiceProvider.Clear();
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		private void DeleteDir(string dir)
		{
			try
			{
				string[] directories = Directory.GetDirectories(dir);
				string[] files = Directory.GetFiles(dir);
				string[] array = files;
				foreach (string path in array)
				{
					File.Delete(path);
				}
				array = directories;
				foreach (string dir2 in array)
				{
					this.DeleteDir(dir2);
				}
			}
			catch (Exception ex)
			{
				ELog.Write("[DeleteDir]删除文件时出错" + ex.Message);
			}
		}

		private void UnzipFile(string zipFileFullPath, string destPath)
		{
			using (ZipStorer zipStorer = ZipStorer.Open(zipFileFullPath, FileAccess.Read))
			{
				foreach (ZipStorer.ZipFileEntry current in zipStorer.ReadCentralDir())
				{
					string fileName = Path.Combine(destPath, current.FilenameInZip);
					if (!WebInstallerFrm.IsInsideFolder(destPath, fileName))
					{
						DLog.Write(string.Format("[UnzipFile]跳过无效路径{0}", current.FilenameInZip));
						continue;
					}
					zipStorer.ExtractFile(current, fileName);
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
