/*
 * Downloads a zipped launcher build, extracts it into an install folder and then starts it. With
 * no argument it installs into a folder under local application data and later adds a desktop
 * shortcut; with a path argument it updates that folder in place. The steps run in order: wait
 * until no matching process runs from the folder, remove the known old files, download to a
 * temporary file, extract with a path check, then launch the executable. Any exception ends the
 * run with exit code 3.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using IWshRuntimeLibrary;

namespace SyneRa
{
    internal static class Program
    {
        /// <summary>
        /// The download address can be overridden through the LAUNCHER_URL environment variable;
        /// otherwise the built-in default is used.
        /// </summary>
        private static readonly string launcherUrl = Environment.GetEnvironmentVariable("LAUNCHER_URL") ?? "https://downloads.example/file/gameBuild/release/launcher/game-launcher-latest.zip";

        static async Task<int> Main(string[] args)
        {
            // Declared outside the try so the finally block can delete the temporary archive; it
            // stays null if a failure happens before the download step.
            string zipLocation = null;
            try
            {
                Console.WriteLine(@"  _____     __      _______ _____  ____  
 |  __ \   /\ \    / /_   _/ ____|/ __ \ 
 | |  | | /  \ \  / /  | || |  __| |  | |
 | |  | |/ /\ \ \/ /   | || | |_ | |  | |
 | |__| / ____ \  /   _| || |__| | |__| |
 |_____/_/    \_\/   |_____\_____|\____/ 
");
                // The argument count picks the mode: zero means a fresh install with a shortcut
                // afterwards, one or more means updating the folder given first.
                var isInstall = args.Length < 1;
                string targetDirectory;
                if (isInstall)
                {
                    Console.WriteLine("No path passed in, assuming install. ");
                    targetDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElvanexLauncher");
                }
                else
                {
                    targetDirectory = args[0];
                }

                var launcherExecutable = Path.Combine(targetDirectory, "ElvanexLauncher.exe");
                Console.WriteLine("Waiting for launcher to close...\n");

                // Polls every 100 ms until no listed process runs from the target folder, so its
                // files are not locked while they are deleted or overwritten.
                while (!HasUnityProcessShutdown(targetDirectory))
                {
                    System.Threading.Thread.Sleep(100);
                }
                
                Console.WriteLine($"Installing to {targetDirectory}");

                Console.WriteLine("\nDeleting previous launcher...");
                // An existing folder only loses the known launcher files and folders; anything
                // else in it stays.
                if (Directory.Exists(targetDirectory))
                {
                    Uninstaller.Uninstall(targetDirectory);
                }
                else
                {
                    Directory.CreateDirectory(targetDirectory);
                }
                
                Console.WriteLine("\nDownloading new launcher...");
                
                zipLocation = Path.GetTempFileName();
                
                using (var client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) => { SimpleProgressBar.LogProgress(e.ProgressPercentage); };
                    await client.DownloadFileTaskAsync(new Uri(launcherUrl), zipLocation);
                }
                
                Console.WriteLine("\nExtracting new launcher...");
                var progressBar = new SimpleProgressBar();
                var extractionRoot = Path.GetFullPath(targetDirectory);
                // The trailing separator stops a sibling folder whose name merely starts with the
                // same text, such as Launcher2 next to Launcher, from passing the prefix check.
                var extractionRootPrefix = extractionRoot.EndsWith(Path.DirectorySeparatorChar.ToString())
                    ? extractionRoot
                    : extractionRoot + Path.DirectorySeparatorChar;
                using (var archive = ZipFile.Open(zipLocation, ZipArchiveMode.Read))
                {
                    progressBar.Total = archive.Entries.Count;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                    {
                        // Resolving the full path collapses any ".." segments in the entry name,
                        // so the check below sees where the file would really land.
                        var zipOutputPath = Path.GetFullPath(Path.Combine(extractionRoot, entry.FullName));
                        if (!zipOutputPath.StartsWith(extractionRootPrefix, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException($"Archive entry {entry.FullName} is outside of the target directory.");
                        }
                        // Folders are created for every entry, including directory entries, which
                        // the Name check below then skips.
                        var directoryPath = Path.GetDirectoryName(zipOutputPath);
                        if (!Directory.Exists(directoryPath))
                        {
                            Directory.CreateDirectory(directoryPath);
                        }

                        if (!string.IsNullOrEmpty(entry.Name)) // an easy way to detect a file
                        {
                            entry.ExtractToFile(zipOutputPath, true);
                        }
                        
                        // Progress counts entries rather than bytes, so a large file moves the bar
                        // by the same step as an empty folder.
                        progressBar.Completed++;
                        progressBar.LogCurrentProgress();
                    }
                }
                
                Console.Write("\n");
                Console.WriteLine("Done!\n");
                if (isInstall)
                {
                    CreateShortcut(launcherExecutable);
                    Console.WriteLine("A shortcut for the launcher has been created on your desktop.\n");
                }
                
                Console.WriteLine("-----------------------\nPress any key to close.");
                // Waits for a key before starting the launcher so the console output stays
                // readable.
                Console.ReadKey();

                Process.Start(launcherExecutable);
                
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Unexpected error occurred during update.\nException is as follows:\n{ex}\nPress any key to close.");
                Console.ReadKey();
                return 3;
            }
            finally
            {
                // The temporary archive is removed whether the run succeeded or failed.
                if (zipLocation != null)
                {
                    File.Delete(zipLocation);
                }
            }
        }

        /// <summary>
        /// Returns false while a process with either name runs from an executable whose folder
        /// equals the given path, compared by exact string equality.
        /// </summary>
        private static bool HasUnityProcessShutdown(string directory)
        {
            foreach (var unityProcess in Process.GetProcessesByName("UnityCrashHandler64")
                .Concat(Process.GetProcessesByName("ElvanexLauncher")))
            {
                if (Path.GetDirectoryName(Path.GetFullPath(unityProcess.MainModule.FileName)) == directory)
                {
                   return false;
                }
            }

            return true;
        }

        private static void CreateShortcut(string shortcutTarget)
        {
            var shell = new WshShell();
            // The shortcut file is placed in the current user's desktop folder as reported by the
            // Windows Script Host.
            var shortCutLinkFilePath = (string) shell.SpecialFolders.Item("Desktop") + @"\Davigo Launcher.lnk";
            var shortcutLink = (IWshShortcut) shell.CreateShortcut(shortCutLinkFilePath);
            // The working directory is set to the executable's folder, so relative paths used by
            // the launcher resolve inside its install.
            shortcutLink.WorkingDirectory = Path.GetDirectoryName(shortcutTarget);
            shortcutLink.TargetPath = shortcutTarget;
            shortcutLink.Save();
        }
    }
}
