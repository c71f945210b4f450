/*
 * Runs the launcher twice with nothing listening at its configured address and checks the logs and
 * folders it leaves.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace BRIRONO.Tests
{
    public class LauncherStartTests
    {
        [Fact]
        public void StartWithNoServerLogsTheCheckPreparesTheFoldersAndEnds()
        {
            using (LauncherRun run = new LauncherRun())
            {
                // Serve is not called, so the reachability check gets no answer, yet the run still
                // exits with 0.
                run.Run("--debug");
                string[] operate = File.ReadAllLines(run.App("3GStation_Operate.log"));
                Assert.Single(operate);
                Assert.Contains("opstatus=检查更新<|>asid=<|>assid=<|>ab=A<|>", operate[0]);
                string debug = File.ReadAllText(run.App("launcher_debug.log"));
                Assert.Contains("[CheckLocal]没有更新", debug);
                Assert.Contains("不可用", debug);
                Assert.True(Directory.Exists(run.UpgradeDir));
                Assert.True(Directory.Exists(Path.Combine(run.DataDir, "backup")));

                // Deleting the debug log first shows that a run without --debug writes none, while
                // the operate log still gains a second line.
                File.Delete(run.App("launcher_debug.log"));
                run.Run();
                Assert.False(File.Exists(run.App("launcher_debug.log")));
                Assert.Equal(2, File.ReadAllLines(run.App("3GStation_Operate.log")).Count(l => l.Contains("ab=A")));
            }
        }
    }
}
