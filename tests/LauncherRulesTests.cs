/*
 * Checks launcher pieces directly rather than by running Launcher.exe: argument parsing in
 * Options, reading and writing INI keys through IniFileAction, and how Downloader reports a failed
 * request and copes with a server that ignores the resume offset. Only the last test borrows
 * LauncherRun, and only for its update server.
 */
using System;
using System.IO;
using System.Text;
using BRIRONO.Launcher;
using Xunit;

namespace BRIRONO.Tests
{
    public class LauncherRulesTests
    {
        [Fact]
        public void OptionsTakeAliasesCaseSensitivelyAndReadConfigValuesAsFlagsToo()
        {
            Options options = new Options();
            // Plain debug and test count as aliases, --SYNC is not matched because case matters,
            // and --config takes the next argument as its value while that same argument still
            // switches WithGUI on.
            Assert.True(options.Parse(new[] { "debug", "test", "--SYNC", "--config", "--with-gui" }));
            Assert.True(options.Debug);
            Assert.True(options.DevUpgrade);
            Assert.False(options.Sync);
            Assert.True(options.WithGUI);
            Assert.Equal("--with-gui", options.ConfigFile);
            // With no --config the file name is the empty string, not null.
            Assert.Equal(string.Empty, new Options().ConfigFile);
        }

        [Fact]
        public void IniFileKeysAreWrittenReadAndReplacedBySection()
        {
            string ini = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            try
            {
                // A key in a file that does not exist yet reads as the empty string.
                Assert.Equal("", IniFileAction.GetIniSectionKey("appSettings", "Ver", ini));
                Assert.True(IniFileAction.SetIniSectionKey("appSettings", "Ver", "1.0.0", ini));
                Assert.True(IniFileAction.SetIniSectionKey("Version", "Ver", "2.0", ini));
                // The same key name in two sections stays apart, and setting it again replaces the
                // value instead of adding a second line.
                Assert.True(IniFileAction.SetIniSectionKey("appSettings", "Ver", "1.0.1", ini));
                Assert.Equal("1.0.1", IniFileAction.GetIniSectionKey("appSettings", "Ver", ini));
                Assert.Equal("2.0", IniFileAction.GetIniSectionKey("Version", "Ver", ini));

                // Mono's VBByRefStr marshalling ends a string at its first \0, so one entry is passed.
                IniFileAction.SetIniSectionAllKey("appSettings", "Main=BRIRONO.exe", ini);
                // Writing a whole section replaces its entries: Main appears, the earlier Ver in
                // appSettings is gone, and the Version section is untouched.
                Assert.Equal("BRIRONO.exe", IniFileAction.GetIniSectionKey("appSettings", "Main", ini));
                Assert.Equal("", IniFileAction.GetIniSectionKey("appSettings", "Ver", ini));
                Assert.Equal("2.0", IniFileAction.GetIniSectionKey("Version", "Ver", ini));

                IniFileAction.SetIniSectionKey("appSettings", "Long", new string('x', 300), ini);
                // A 300-character value comes back cut to 254 characters, the most a read returns.
                Assert.Equal(254, IniFileAction.GetIniSectionKey("appSettings", "Long", ini).Length);
            }
            finally
            {
                File.Delete(ini);
            }
        }
    
        [Fact]
        public void DownloaderReportsAFailedRequestThroughTheCompletionEvent()
        {
            Downloader downloader = new Downloader("a.dll.urd");
            string events = "";
            DownloadFileProgressChangedEventArgs completed = null;
            downloader.DownloadProgressStartedEvent += (sender, e) => events += "started ";
            downloader.DownloadProgressComplatedEvent += (sender, e) => { events += "completed"; completed = e; };
            MemoryStream stream = new MemoryStream();

            // Port 1 on loopback is expected to refuse the request, so the download fails at once.
            downloader.DownloadFile(stream, "http://127.0.0.1:1/a.dll.urd", 0L, "a.dll.urd");
            // The failure still raises the started and completed events in that order, carries the
            // exception in Error and the last DownloadFile argument in UserState, clears IsRuning
            // and closes the stream, which leaves a MemoryStream unwritable.
            Assert.Equal("started completed", events);
            Assert.NotNull(completed.Error);
            Assert.Equal("a.dll.urd", completed.UserState);
            Assert.False(downloader.IsRuning);
            Assert.False(stream.CanWrite);
        }

        [Fact]
        public void DownloaderResumingFromAServerThatSendsTheWholeFileKeepsOneCopy()
        {
            using (LauncherRun run = new LauncherRun())
            {
                run.Serve();
                File.WriteAllText(Path.Combine(run.ServerDir, "a.dll.urd"), "0123456789");
                MemoryStream stream = new MemoryStream();
                stream.Write(Encoding.ASCII.GetBytes("01234"), 0, 5);
                stream.Position = 0;

                new Downloader("a.dll.urd").DownloadFile(stream, run.DownloadUrl("a.dll.urd"), 5L, "a.dll.urd");
                Assert.Equal("0123456789", Encoding.ASCII.GetString(stream.ToArray()));
            }
        }
    }
}
