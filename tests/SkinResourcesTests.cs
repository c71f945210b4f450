/*
 * Checks SkinResources lookups of an image, icons and a property by name, and how LoadLanguagePack
 * parses and merges language text. The last test writes Language files into a temporary folder
 * made the working folder, whose entries override the built-in pack key by key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using BRIRONO.Skins;
using Xunit;

namespace BRIRONO.Tests
{
    public class SkinResourcesTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own
        /// SkinResources.
        /// </summary>
        private readonly SkinResources mSkin = new SkinResources();

        [Fact]
        public void GetImageReturnsTheMappedBitmap()
        {
            Image image = mSkin.GetImage("bg_tool_default");
            Assert.IsType<Bitmap>(image);
            Assert.Equal(new Size(16, 16), image.Size);
        }

        [Fact]
        public void GetIconConvertsABitmapAndReturnsAStoredIcon()
        {
            // pic_logo is converted from a bitmap while icon_app is a stored icon; both come back
            // 16 by 16.
            Assert.Equal(new Size(16, 16), mSkin.GetIcon("pic_logo").Size);
            Assert.Equal(new Size(16, 16), mSkin.GetIcon("icon_app").Size);
        }

        [Fact]
        public void GetPropertyReturnsTheMappedValue()
        {
            Assert.Equal("Red", mSkin.GetProperty("SkinName"));
        }

        [Fact]
        public void LanguagePackSkipsCommentsLowerCasesKeysAndBreaksLines()
        {
            Dictionary<string, string> lang = mSkin.LoadLanguagePack("zh_CN");
            Assert.Equal("确定", lang["ok"]);
            // Keys are lower-cased and the value's line break comes back as CRLF.
            Assert.Equal("更新完成\r\n请重新启动", lang["update_done"]);
            Assert.DoesNotContain(lang.Keys, key => key.StartsWith(";"));
        }

        [Fact]
        public void LanguageFileEntriesWinAndSplitAtTheFirstEquals()
        {
            string previous = Directory.GetCurrentDirectory();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Language"));
            File.WriteAllText(Path.Combine(folder, "Language", "zh_CN.lang"),
                "'quoted comment\n/slash comment\nOK = 好\nFormula=a=b\n=no key\nNoEquals\n");
            File.WriteAllText(Path.Combine(folder, "Language", "en_US.lang"), "OK = OK\n");
            try
            {
                Directory.SetCurrentDirectory(folder);
                Dictionary<string, string> lang = mSkin.LoadLanguagePack("zh_CN");
                Assert.Equal("好", lang["ok"]);
                Assert.Equal("a=b", lang["formula"]);
                // cancel, absent from the file, keeps the built-in 取消.
                Assert.Equal("取消", lang["cancel"]);
                Assert.DoesNotContain(lang.Keys, key => key.Contains("comment") || key.Contains("noequals") || key == "");

                Dictionary<string, string> english = mSkin.LoadLanguagePack("en_US");
                Assert.Equal("OK", english["ok"]);
                // en_US takes OK from its own file and still gets 取消 for cancel, which its file
                // does not set.
                Assert.Equal("取消", english["cancel"]);
            }
            finally
            {
                // The working folder is process-wide, so it is restored before the temporary
                // folder is deleted.
                Directory.SetCurrentDirectory(previous);
                Directory.Delete(folder, true);
            }
        }
    }
}
