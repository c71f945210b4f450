/*
 * Builds a throwaway installation for an end-to-end launcher run and drives it. The static
 * constructor sets up one fake registry and shared desktop and programs folders for the whole test
 * process; each instance copies the built launcher into a folder of its own and writes setting.ini
 * pointing at a port chosen for it. A test typically calls Serve and Publish to put an update on
 * that port, calls Run one or more times, inspects AppDir, UpgradeDir and MainStarts, and disposes
 * the run, which stops the server and deletes its folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace BRIRONO.Tests
{
    /// <summary>
    /// One installed launcher in a folder of its own, with its own setting.ini (its own
    /// ApplicationName, so its own upgrade and backup folders) and its own update server folder.
    /// Runs Launcher.exe under mono as a user would, with the stand-ins of stubs/path on PATH.
    /// </summary>
    public sealed class LauncherRun : IDisposable
    {
        /// <summary>
        /// The process id keeps parallel test processes apart, while every run inside one process
        /// shares this root.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "brirono-tests-" + Process.GetCurrentProcess().Id);
        private static readonly string Registry = Path.Combine(Root, "registry");
        public static readonly string Desktop = Path.Combine(Root, "desktop");
        public static readonly string Programs = Path.Combine(Root, "programs");

        static LauncherRun()
        {
            // Mono keeps the registry in files; the launchers read the shell folders from here.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
            Directory.CreateDirectory(Desktop);
            Directory.CreateDirectory(Programs);
            // Pointing the common desktop and programs shell folders at folders under Root makes
            // the shortcuts the launcher creates land where UpdateTests looks for them.
            using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders"))
            {
                key.SetValue("Common Desktop", Desktop);
                key.SetValue("Common Programs", Programs);
            }
        }

        /// <summary>
        /// A fresh ApplicationName per instance gives each run its own DataDir, upgrade and backup
        /// folders as well as its own folder under Root.
        /// </summary>
        private readonly string mName = "LauncherTest" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The port is fixed at construction and used alike in setting.ini's IP, by Serve and by
        /// DownloadUrl.
        /// </summary>
        private readonly int mPort = FreePort();
        private UpdateServer.UpdateServer mServer;
        public readonly string AppDir;
        public readonly string ServerDir;

        public LauncherRun()
        {
            AppDir = Path.Combine(Root, mName, "app");
            ServerDir = Path.Combine(Root, mName, "server");
            Directory.CreateDirectory(AppDir);
            Directory.CreateDirectory(ServerDir);
            string built = AppDomain.CurrentDomain.BaseDirectory;
            // File.Copy throws if any of these is missing from the output folder; the target
            // folder is new, so nothing is overwritten.
            foreach (string file in new[] { "Launcher.exe", "Launcher.exe.config", "libkernel32.so", "BRIRONO.exe" }
                .Concat(Directory.GetFiles(built, "System.*.dll").Select(Path.GetFileName)))
            {
                File.Copy(Path.Combine(built, file), Path.Combine(AppDir, file));
            }
            // UpgradeAB A is what shows up as ab=A in the operate log; IP ends with a slash,
            // matching the base URL the server listens on.
            File.WriteAllText(Path.Combine(AppDir, "setting.ini"), string.Join("\n",
                "[appSettings]",
                "ApplicationName=" + mName,
                "Main=BRIRONO.exe",
                "Ver=1.0.0",
                "UpgradeAB=" + Encrypt("A"),
                "IP=" + Encrypt(string.Format("http://127.0.0.1:{0}/", mPort))));
        }

        public string DataDir
        {
            // Dispose deletes this folder as well, since it lies outside Root.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "fenvario", mName); }
        }

        public string UpgradeDir
        {
            get { return Path.Combine(DataDir, "upgrade"); }
        }

        public string App(string file)
        {
            return Path.Combine(AppDir, file);
        }

        /// <summary>The lines the main program stand-in wrote, one for each start.</summary>
        public string[] MainStarts
        {
            // Before the main program has started there is no log, which reads as an empty array;
            // the file keeps growing across runs of the same instance.
            get { return File.Exists(App("main_started.log")) ? File.ReadAllLines(App("main_started.log")) : new string[0]; }
        }

        public string DownloadUrl(string file)
        {
            return string.Format("http://127.0.0.1:{0}/download/{1}", mPort, file);
        }

        public void Serve()
        {
            // Without Serve nothing is bound to the port, which the no-server start relies on.
            mServer = new UpdateServer.UpdateServer(ServerDir, mPort);
            mServer.Start();
        }

        /// <summary>
        /// Puts an update on the server's channel (release or test): a package "name.urd" holding
        /// "name" with the text "new name" for each file, and update.xml naming them with their
        /// base64 MD5s. A slip entry, where given, is added to every package.
        /// </summary>
        public void Publish(string channel, int minorVer, string[] minor, string[] launcher = null,
            string shortcuts = "", string slipEntry = null)
        {
            string dir = Path.Combine(ServerDir, channel);
            Directory.CreateDirectory(dir);
            // Only minorver is written; a test that wants forceupdate writes that file itself.
            File.WriteAllText(Path.Combine(dir, "minorver"), minorVer.ToString());
            // Builds one package and returns its file element: zipmd5 hashes the finished .urd,
            // read after the using block has closed the archive, and unzipmd5 hashes the text of
            // the entry named after the package; for a.dll both that entry and any slip entry hold
            // new a.dll.
            Func<string, string> node = name =>
            {
                string urd = Path.Combine(dir, name + ".urd");
                using (ZipArchive zip = new ZipArchive(File.Create(urd), ZipArchiveMode.Create))
                {
                    foreach (string entry in new[] { name, slipEntry }.Where(e => e != null))
                    {
                        using (StreamWriter writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                        {
                            writer.Write("new " + name);
                        }
                    }
                }
                return string.Format("<file name=\"{0}\" fullpath=\"{0}\" zipmd5=\"{1}\" unzipmd5=\"{2}\" needupdate=\"1\" />",
                    name, Md5(File.ReadAllBytes(urd)), Md5(Encoding.UTF8.GetBytes("new " + name)));
            };
            // The shortcuts XML is inserted as given, unescaped; a null launcher list gives an
            // empty launcherFiles element.
            File.WriteAllText(Path.Combine(dir, "update.xml"), string.Format(
                "<AutoUpdater><minor>{0}</minor><launcherFiles>{1}</launcherFiles><shortcuts>{2}</shortcuts></AutoUpdater>",
                string.Concat(minor.Select(node)), string.Concat((launcher ?? new string[0]).Select(node)), shortcuts));
        }

        /// <summary>
        /// Runs Launcher.exe with the arguments to its end and returns what it printed. The
        /// installer's message box is found by its "OK" button (xdotool finds no window by the
        /// box's Chinese title) and answered with Return.
        /// </summary>
        public string Run(params string[] args)
        {
            // Arguments are joined with single spaces and not quoted, so each one must be free of
            // spaces.
            ProcessStartInfo info = new ProcessStartInfo("mono", "Launcher.exe " + string.Join(" ", args))
            {
                WorkingDirectory = AppDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // MONO_IOMAP=all lets Mono resolve paths written with backslashes or another letter
            // case.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The same registry folder the static constructor wrote, so the launcher finds the
            // shell folders under Root.
            info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            info.EnvironmentVariables["PATH"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "path") + ":" + Environment.GetEnvironmentVariable("PATH");
            using (Process launcher = Process.Start(info))
            {
                // Both streams are drained asynchronously before waiting, so a full pipe cannot
                // stall the child while the loop polls.
                var output = launcher.StandardOutput.ReadToEndAsync();
                var error = launcher.StandardError.ReadToEndAsync();
                // Polls every 500 ms; waited counts the time-outs before the current one, so the
                // assertion fails on the 241st time-out, about two minutes in.
                for (int waited = 0; !launcher.WaitForExit(500); waited += 500)
                {
                    // The anchored pattern matches only a window named exactly OK; when several
                    // match, the first id gets the key.
                    string box = Xdotool("search --name ^OK$");
                    if (box.Length > 0)
                    {
                        Xdotool("key --window " + box.Split('\n')[0] + " Return");
                    }
                    Assert.True(waited < 120000, "Launcher.exe did not end");
                }
                // A non-zero exit fails with everything the launcher printed as the message; the
                // result is stdout followed by stderr.
                Assert.True(launcher.ExitCode == 0, output.Result + error.Result);
                return output.Result + error.Result;
            }
        }

        private static string Xdotool(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("xdotool", args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process xdotool = Process.Start(info))
            {
                string output = xdotool.StandardOutput.ReadToEnd().Trim();
                xdotool.WaitForExit();
                return output;
            }
        }

        public void Dispose()
        {
            // The server stops before the folders go; Root itself, the registry and the shared
            // desktop and programs folders are left in place.
            if (mServer != null)
            {
                mServer.Stop();
            }
            foreach (string dir in new[] { Path.Combine(Root, mName), DataDir })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
            }
        }

        /// <summary>The encoding that Utils.Decrypt reverses (setting.ini's UpgradeAB and IP).</summary>
        private static string Encrypt(string text)
        {
            using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                // DESCryptoServiceProvider defaults to CBC with PKCS7 padding, so key and IV must
                // each encode to 8 bytes and the ciphertext is always whole 8-byte blocks: the
                // 1-byte A becomes 8 bytes, 12 base64 characters.
                ICryptoTransform encryptor = des.CreateEncryptor(Encoding.UTF8.GetBytes("KEY_HERE"), Encoding.UTF8.GetBytes("IV__HERE"));
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        private static string Md5(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                // The 16-byte hash as base64 is 24 characters, the form that update.xml's md5
                // attributes take.
                return Convert.ToBase64String(md5.ComputeHash(data));
            }
        }

        private static int FreePort()
        {
            // Binding port 0 lets the system choose a free port; stopping the listener releases it
            // for the server to bind later.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
