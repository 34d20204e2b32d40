/*
 * Removes a launcher install by deleting only the top-level files and subfolders whose names
 * appear in two fixed lists, leaving everything else in the folder. A failed deletion is rethrown
 * with its path and stops the remaining deletions.
 */
using System;
using System.IO;
using System.Linq;

namespace SyneRa
{
    internal static class Uninstaller
    {
        private static readonly string[] installFiles = {"ElvanexLauncher.exe","UnityCrashHandler64.exe","UnityPlayer.dll","WinPixEventRuntime.dll"};
        private static readonly string[] installDirectories = {"ElvanexLauncher_Data","MonoBleedingEdge"};
        
        public static void Uninstall(string directory)
        {
            if (!Directory.Exists(directory))
            {
                throw new Exception($"Target directory {directory} could not be found for uninstall.");
            }

            // Name matching uses default string equality, so it is exact and case-sensitive.
            foreach (var file in Directory.GetFiles(directory))
            {
                var filename = Path.GetFileName(file);
                if (installFiles.Contains(filename))
                {
                    try
                    {
                        // Clearing attributes first lets read-only files be deleted.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        throw new Exception($"Unable to delete file {file} during uninstall. {e}");
                    }
                }
            }
            
            foreach (var subDirectory in Directory.GetDirectories(directory))
            {
                var info = new DirectoryInfo(subDirectory);
                if (installDirectories.Contains(info.Name))
                {
                    try
                    {
                        // The recursive delete removes each listed folder together with all of its
                        // contents.
                        Directory.Delete(subDirectory, true);
                    }
                    catch (Exception e)
                    {
                        throw new Exception($"Unable to delete directory {subDirectory} during uninstall. {e}");
                    }
                }
            }
        }
    }
}
