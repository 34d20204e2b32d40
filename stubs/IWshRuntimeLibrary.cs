// Stand-in for the Windows Script Host object model (the COM library IWshRuntimeLibrary), which exists only on Windows.
// It holds just what Program.CreateShortcut calls; a shortcut is saved as a small text file naming its target and working directory.
using System;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string WorkingDirectory { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public WshSpecialFolders SpecialFolders { get; } = new WshSpecialFolders();

        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshSpecialFolders
    {
        public object Item(string name)
        {
            return Environment.GetFolderPath(Enum.Parse<Environment.SpecialFolder>(name));
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string pathLink)
        {
            // Windows Script Host takes '\' as a folder separator.
            fullName = pathLink.Replace('\\', Path.DirectorySeparatorChar);
        }

        public string WorkingDirectory { get; set; }
        public string TargetPath { get; set; }

        public void Save()
        {
            File.WriteAllText(fullName, $"TargetPath={TargetPath}\nWorkingDirectory={WorkingDirectory}\n");
        }
    }
}
