/*
 * Checks the launcher's run modes against a served release update: --with-gui and a server
 * forceupdate flag install through the update window, --sync installs within the same run, and a
 * file failing its extracted MD5 is not installed.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace BRIRONO.Tests
{
    public class ModeTests
    {
        [Fact]
        public void WithGuiInstallsTheUpdateThroughTheWindow()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                // The slip entry ../slipped.txt would land in DataDir if the launcher extracted it
                // as named from the upgrade folder.
                run.Publish("release", 101, new[] { "a.dll", "updateinfo.txt" }, slipEntry: "../slipped.txt");

                string output = run.Run("--with-gui");
                Assert.Equal("new a.dll", File.ReadAllText(run.App("a.dll")));
                Assert.Contains("new updateinfo.txt", output);
                Assert.False(File.Exists(Path.Combine(run.DataDir, "slipped.txt")));
                // This single --with-gui run leaves two lines in the main program's log, and the
                // upgrade folder holds no files afterwards.
                Assert.Equal(2, run.MainStarts.Length);
                Assert.Empty(Directory.GetFiles(run.UpgradeDir));
            }
        }

        [Fact]
        public void WithGuiInstallsNoFileThatFailsItsMd5()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                run.Publish("release", 101, new[] { "a.dll", "b.dll" });
                string updateXml = Path.Combine(run.ServerDir, "release", "update.xml");
                XmlDocument doc = new XmlDocument();
                doc.Load(updateXml);
                // Only b.dll's expected extracted hash changes, so its zipmd5 still matches and
                // only the check of the extracted content can reject it.
                doc.SelectSingleNode("//file[@name='b.dll']").Attributes["unzipmd5"].Value = "tampered";
                doc.Save(updateXml);

                run.Run("--with-gui");
                Assert.False(File.Exists(run.App("b.dll")));
            }
        }

        [Fact]
        public void ForceUpdateOpensTheWindowOnAPlainStart()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                run.Publish("release", 101, new[] { "a.dll", "b.dll" });
                // The server sends this file's text as the forceupdate header of isupdate.jsp.
                File.WriteAllText(Path.Combine(run.ServerDir, "release", "forceupdate"), "true");

                run.Run();
                Assert.Equal("new a.dll", File.ReadAllText(run.App("a.dll")));
                Assert.Equal("new b.dll", File.ReadAllText(run.App("b.dll")));
            }
        }

        [Fact]
        public void SyncAppliesTheUpdateInTheSameRun()
        {
            using (LauncherRun run = new LauncherRun())
            {
                // With no server yet, the first --sync run just starts the main program once.
                run.Run("--sync");
                Assert.Single(run.MainStarts);

                run.Serve();
                run.Publish("release", 101, new[] { "a.dll", "updateinfo.txt" });
                string output = run.Run("--sync");
                // MainStarts counts across runs, so 2 means the second run started the main
                // program once and also installed a.dll without needing a further run.
                Assert.Equal(2, run.MainStarts.Length);
                Assert.Equal("new a.dll", File.ReadAllText(run.App("a.dll")));
                Assert.Contains("new updateinfo.txt", output);
                Assert.Empty(Directory.GetFiles(run.UpgradeDir));
            }
        }
    }
}
