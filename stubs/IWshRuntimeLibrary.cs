// Stand-in for the Windows Script Host's COM interop (IWshRuntimeLibrary), which does not exist
// off Windows. Only the members that Shortcut.CreateLnk calls; Save writes the shortcut's fields
// as text to the link path, so that a run can see the shortcut.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string Arguments { get; set; }
        string Description { get; set; }
        string WorkingDirectory { get; set; }
        string IconLocation { get; set; }
        int WindowStyle { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            private readonly string mPath;

            public WshShortcut(string path)
            {
                mPath = path;
            }

            public string TargetPath { get; set; }
            public string Arguments { get; set; }
            public string Description { get; set; }
            public string WorkingDirectory { get; set; }
            public string IconLocation { get; set; }
            public int WindowStyle { get; set; }

            public void Save()
            {
                File.WriteAllLines(mPath, new[]
                {
                    "TargetPath=" + TargetPath,
                    "Arguments=" + Arguments,
                    "Description=" + Description,
                    "WorkingDirectory=" + WorkingDirectory,
                    "IconLocation=" + IconLocation,
                    "WindowStyle=" + WindowStyle
                });
            }
        }
    }
}
