/*
 * Tests the built program end to end. Each test prepares folders under a fresh temporary home and
 * builds a zip in memory with Archive. Run serves that zip over HTTP on loopback, starts the
 * program inside script so it has a terminal, and returns its exit code and output. The tests then
 * check what the program left on disk. Dispose deletes the home, and xUnit makes a new instance,
 * and so a new home, for each test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace SyneRa.Tests
{
    // Runs the built program as a user does: in a terminal (script), with a key typed, against a download server on 127.0.0.1.
    public class ProgramTests : IDisposable
    {
        private const string launcherName = "ElvanexLauncher.exe";
        private const string dataName = "ElvanexLauncher_Data/level0";
        /// <summary>
        /// Run passes this path as HOME, so every folder the program resolves from HOME lands here.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void InstallPutsLauncherInLocalApplicationDataAndShortcutOnDesktop()
        {
            // With HOME set and XDG_DATA_HOME removed in Run, local application data resolves to
            // HOME/.local/share.
            var installFolder = Path.Combine(home, ".local/share/ElvanexLauncher");
            Directory.CreateDirectory(Path.Combine(home, ".local/share"));
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));

            // No folder argument, so the program runs as an install.
            var (exitCode, output) = Run(Archive(launcherName, dataName));

            Assert.Equal(0, exitCode);
            Assert.Contains($"100% [{new string('#', 50)}]", output);
            Assert.True(File.Exists(Path.Combine(installFolder, dataName)));
            // The Desktop must hold exactly one file, the shortcut, and it must name the installed
            // launcher's full path.
            Assert.Contains(Path.Combine(installFolder, launcherName), File.ReadAllText(Directory.GetFiles(Path.Combine(home, "Desktop")).Single()));
            // Only the archived script writes launcher-ran, so its presence shows that the program
            // started the installed launcher.
            Assert.True(File.Exists(Path.Combine(installFolder, "launcher-ran")));
        }

        [Fact]
        public void UpdateReplacesPreviousInstallAndKeepsUserFiles()
        {
            var folder = Path.Combine(home, "game");
            Directory.CreateDirectory(Path.Combine(folder, "MonoBleedingEdge"));
            File.WriteAllText(Path.Combine(folder, "MonoBleedingEdge/mono.dll"), "old");
            File.WriteAllText(Path.Combine(folder, "UnityPlayer.dll"), "old");
            File.WriteAllText(Path.Combine(folder, "save.txt"), "mine");
            Directory.CreateDirectory(Path.Combine(home, "Desktop"));

            // Passing the folder makes this run an update of that folder.
            var (exitCode, _) = Run(Archive(launcherName, dataName), folder);

            Assert.Equal(0, exitCode);
            // Engine files from the earlier install must be gone, while save.txt, a file the user
            // made, must stay.
            Assert.False(Directory.Exists(Path.Combine(folder, "MonoBleedingEdge")));
            Assert.False(File.Exists(Path.Combine(folder, "UnityPlayer.dll")));
            Assert.True(File.Exists(Path.Combine(folder, "save.txt")));
            Assert.True(File.Exists(Path.Combine(folder, dataName)));
            // An update makes no shortcut.
            Assert.Empty(Directory.GetFiles(Path.Combine(home, "Desktop")));
            Assert.True(File.Exists(Path.Combine(folder, "launcher-ran")));
        }

        [Fact]
        public void UpdateWaitsUntilLauncherInFolderHasClosed()
        {
            var folder = Path.Combine(home, "game");
            Directory.CreateDirectory(folder);
            // A copy of sleep with the launcher's name, started with 3, keeps a launcher process
            // open for 3 seconds.
            File.Copy("/bin/sleep", Path.Combine(folder, "ElvanexLauncher"));
            using var runningLauncher = Process.Start(Path.Combine(folder, "ElvanexLauncher"), "3");

            var (exitCode, _) = Run(Archive(launcherName), folder);

            Assert.Equal(0, exitCode);
            // The new launcher must not have run before the old one exited.
            Assert.True(runningLauncher.ExitTime <= File.GetLastWriteTime(Path.Combine(folder, "launcher-ran")));
        }

        [Theory]
        [InlineData("../outside.txt")]
        [InlineData(null)]
        public void FailurePrintsErrorAndExitsWith3(string entryOutsideFolder)
        {
            var folder = Path.Combine(home, "game");
            Directory.CreateDirectory(folder);

            // No archive: the server answers 404.
            var (exitCode, output) = Run(entryOutsideFolder == null ? null : Archive(entryOutsideFolder), folder);

            Assert.Equal(3, exitCode);
            Assert.Contains("Unexpected error occurred during update.", output);
            // The folder is home/game, so "../outside.txt" would resolve to home/outside.txt, and
            // that file must not exist.
            Assert.False(File.Exists(Path.Combine(home, "outside.txt")));
        }

        // Each entry is a stand-in launcher: a sh script with its run bit that leaves a file beside itself when it runs.
        private static byte[] Archive(params string[] entryNames)
        {
            using var stream = new MemoryStream();
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var entryName in entryNames)
                {
                    var entry = archive.CreateEntry(entryName);
                    // The upper 16 bits hold the Unix mode: octal 100755 is a regular file with
                    // rwxr-xr-x, so the extracted script can run. The shift sets the sign bit, but
                    // only the bit pattern counts.
                    entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write("#!/bin/sh\necho ran > \"${0%/*}/launcher-ran\"\n");
                }
            }
            return stream.ToArray();
        }

        private (int ExitCode, string Output) Run(byte[] archive, params string[] args)
        {
            int port;
            // Binding to port 0 lets the system pick a free port, and the probe is closed so that
            // HttpListener can take it.
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint) probe.LocalEndpoint).Port;
            }
            using var server = new HttpListener();
            server.Prefixes.Add($"http://127.0.0.1:{port}/");
            server.Start();
            // GetContextAsync is called once, so only the first request gets an answer.
            server.GetContextAsync().ContinueWith(request =>
            {
                var response = request.Result.Response;
                response.StatusCode = archive == null ? 404 : 200;
                response.ContentLength64 = archive?.Length ?? 0;
                response.OutputStream.Write(archive ?? Array.Empty<byte>());
                response.Close();
            });

            // Each argument is wrapped in single quotes, so a path with spaces reaches the program
            // as one argument.
            var command = string.Join(" ", new[] { "dotnet", Path.Combine(AppContext.BaseDirectory, "SyneRa.dll") }.Concat(args).Select(arg => $"'{arg}'"));
            // script runs the command in a pseudo-terminal. -q keeps it quiet, -e returns the
            // command's exit code, and /dev/null discards the typescript.
            var startInfo = new ProcessStartInfo("script", new[] { "-qec", command, "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            startInfo.Environment["HOME"] = home;
            startInfo.Environment.Remove("XDG_DATA_HOME");
            startInfo.Environment["LAUNCHER_URL"] = $"http://127.0.0.1:{port}/launcher.zip";
            using var program = Process.Start(startInfo);
            // A second key for a run that fails after the first one was read.
            program.StandardInput.Write("xx");
            program.StandardInput.Flush();
            // Output is read to the end before WaitForExit, so a full output pipe cannot block the
            // child.
            var output = program.StandardOutput.ReadToEnd();
            program.WaitForExit();

            // The started launcher may linger as a process of that name, which would stop the next run.
            while (Process.GetProcessesByName("ElvanexLauncher").Length > 0)
            {
                Thread.Sleep(100);
            }
            return (program.ExitCode, output);
        }
    }
}
