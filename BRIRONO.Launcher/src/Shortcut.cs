/*
 * Removes and creates Windows .lnk files. DeleteShortcut deletes an existing link, given its
 * folder and name. CreateLnk writes a new link through the Windows Script Host shell object, using
 * the fields of a ShortcutArgs.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace BRIRONO.Launcher
{
    class Shortcut
    {
        /// <summary>
        /// 删除快捷方式
        /// </summary>
        /// <param name="folder">需要删除的快捷方式的文件夹</param>
        /// <param name="name">需要删除的快捷方式的名称（不带.lnk扩展名）</param>
        public static void DeleteShortcut(string folder, string name)
        {
            // The suffix test is case-sensitive, so a name ending in ".LNK" gets a second ".lnk"
            // appended.
            if (!name.EndsWith(".lnk"))
            {
                name += ".lnk";
            }
            var filePath = Path.Combine(folder, name);
            var f = new FileInfo(filePath);
            if (f.Exists)
            {
                try
                {
                    f.Delete();
                }
                catch (Exception ex)
                {
                    ELog.Write(ex.Message + ex.StackTrace);
                }
            }

        }

        public static void CreateLnk(ShortcutArgs args)
        {
            var shell = new WshShell();
            // CreateShortcut returns an IWshShortcut here because ShortcutArgs makes LinkPath end
            // in .lnk. Nothing is written to disk until Save.
            var link = (IWshShortcut)shell.CreateShortcut(args.LinkPath);
            link.TargetPath = args.TargetPath;
            link.Arguments = args.Arguments;
            link.Description = args.Description;
            link.WorkingDirectory = args.WorkingDirectory;
            link.IconLocation = args.IconLocation;
            link.WindowStyle = args.WindowStyle;
            link.Save();
            DLog.Write(link.IconLocation);
            DLog.Write(string.Format("成功创建快捷方式{0}", args.LinkPath));
        }
    }
}
