/*
 * Runs full update cycles through LauncherRun: a first start downloads and stages the published
 * packages in the upgrade folder while the app keeps its old files, and the next start applies
 * them, launcher files and shortcuts included. Further cases cover a start-menu shortcut, --dev
 * picking the test channel, packages failing their zipmd5, and a zip entry pointing outside the
 * upgrade folder.
 */
using System;
using System.IO;
using Xunit;

namespace BRIRONO.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void ServerUpdateIsStagedThenAppliedAtTheNextStart()
        {
            using (LauncherRun run = new LauncherRun())
            {
                string title = "BRIRONO-" + Guid.NewGuid().ToString("N");
                run.Serve();
                // Each shortcut names a previous title, so the -old link placed on the desktop
                // should go when the new one is made; only the desktop link carries --dev.
                run.Publish("release", 101, new[] { "a.dll", "updateinfo.txt" }, new[] { "launcher.dat" },
                    string.Format("<desktop><lnk icon=\"\" title=\"{0}\" previous=\"{0}-old\" args=\"--dev\" /></desktop>" +
                        "<group><lnk icon=\"\" title=\"{0}\" previous=\"{0}-old\" args=\"\" /></group>", title));
                File.WriteAllText(run.App("a.dll"), "old a.dll");
                File.WriteAllText(run.App("launcher.dat"), "old launcher.dat");
                File.WriteAllText(Path.Combine(LauncherRun.Desktop, title + "-old.lnk"), "");

                // The first start stages only: final_updateConfig.xml and the new a.dll sit in the
                // upgrade folder and the app's a.dll is unchanged.
                run.Run();
                Assert.Single(run.MainStarts);
                Assert.True(File.Exists(Path.Combine(run.UpgradeDir, "final_updateConfig.xml")));
                Assert.Equal("new a.dll", File.ReadAllText(Path.Combine(run.UpgradeDir, "a.dll")));
                Assert.Equal("old a.dll", File.ReadAllText(run.App("a.dll")));

                // The second start applies the staged files, keeps the replaced launcher.dat as
                // launcher.dat.bak and leaves the upgrade and backup folders without files.
                string output = run.Run();
                Assert.Equal(2, run.MainStarts.Length);
                Assert.Equal("new a.dll", File.ReadAllText(run.App("a.dll")));
                Assert.Equal("new launcher.dat", File.ReadAllText(run.App("launcher.dat")));
                Assert.Equal("old launcher.dat", File.ReadAllText(run.App("launcher.dat.bak")));
                Assert.Contains("new updateinfo.txt", output);
                Assert.True(File.Exists(run.App("更新说明.txt")));
                Assert.False(File.Exists(Path.Combine(LauncherRun.Desktop, title + "-old.lnk")));
                string desktopLink = File.ReadAllText(Path.Combine(LauncherRun.Desktop, title + ".lnk"));
                Assert.Contains("TargetPath=" + run.App("Launcher.exe"), desktopLink);
                Assert.Contains("Arguments=--dev", desktopLink);
                Assert.True(File.Exists(Path.Combine(LauncherRun.Programs, title + ".lnk")));
                Assert.Empty(Directory.GetFiles(run.UpgradeDir));
                Assert.Empty(Directory.GetFiles(Path.Combine(run.DataDir, "backup")));
            }
        }

        [Fact]
        public void StartMenuOnlyShortcutIsReplaced()
        {
            using (LauncherRun run = new LauncherRun())
            {
                string title = "BRIRONO-" + Guid.NewGuid().ToString("N");
                run.Serve();
                run.Publish("release", 101, new[] { "a.dll" }, null,
                    string.Format("<group><lnk icon=\"\" title=\"{0}.lnk\" previous=\"{0}-old\" args=\"\" /></group>", title));
                File.WriteAllText(Path.Combine(LauncherRun.Programs, title + "-old.lnk"), "");

                // One start stages the update, the next applies it and replaces the shortcut.
                run.Run();
                run.Run();
                Assert.False(File.Exists(Path.Combine(LauncherRun.Programs, title + "-old.lnk")));
                Assert.Contains("TargetPath=" + run.App("Launcher.exe"), File.ReadAllText(Path.Combine(LauncherRun.Programs, title + ".lnk")));
            }
        }

        [Fact]
        public void DevTakesTheTestChannel()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                run.Publish("release", 100, new[] { "a.dll" });
                run.Publish("test", 102, new[] { "b.dll" });

                // A plain start stages nothing, while --dev gets the update with minorver 102 that
                // the server serves from the test folder for ut=0.
                run.Run();
                Assert.False(File.Exists(Path.Combine(run.UpgradeDir, "final_updateConfig.xml")));

                run.Run("--dev");
                Assert.True(File.Exists(Path.Combine(run.UpgradeDir, "final_updateConfig.xml")));
                Assert.Equal("new b.dll", File.ReadAllText(Path.Combine(run.UpgradeDir, "b.dll")));
            }
        }

        [Theory]
        [InlineData("b.dll.urd")]
        [InlineData("launcher.dat.urd")]
        public void PackageWhoseMd5DoesNotMatchStagesNothing(string tampered)
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                run.Publish("release", 101, new[] { "a.dll", "b.dll" }, new[] { "launcher.dat" });
                // Appending bytes changes the package's hash, so it no longer matches its zipmd5.
                File.AppendAllText(Path.Combine(run.ServerDir, "release", tampered), "tampered");
                File.WriteAllText(run.App("launcher.dat"), "old launcher.dat");

                run.Run();
                // One bad package stops the whole update from being staged, so the second start
                // installs nothing: a.dll never appears and launcher.dat keeps its old text, while
                // the main program still starts both times.
                Assert.False(File.Exists(Path.Combine(run.UpgradeDir, "final_updateConfig.xml")));
                Assert.False(File.Exists(Path.Combine(run.UpgradeDir, Path.GetFileNameWithoutExtension(tampered))));

                run.Run();
                Assert.Equal(2, run.MainStarts.Length);
                Assert.False(File.Exists(run.App("a.dll")));
                Assert.Equal("old launcher.dat", File.ReadAllText(run.App("launcher.dat")));
            }
        }

        [Fact]
        public void ZipEntryLeavingTheUpgradeFolderIsSkipped()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                // UpgradeDir is DataDir/upgrade, so ../slipped.txt taken as named would be written
                // as DataDir/slipped.txt; staging still completes without it.
                run.Publish("release", 101, new[] { "a.dll" }, slipEntry: "../slipped.txt");

                run.Run();
                Assert.True(File.Exists(Path.Combine(run.UpgradeDir, "final_updateConfig.xml")));
                Assert.False(File.Exists(Path.Combine(run.DataDir, "slipped.txt")));
            }
        }
    }
}
