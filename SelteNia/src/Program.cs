/*
 * Runs a small WPF installer: embedded resources whose names start with a fixed prefix are written
 * as files into a destination folder, and a PowerShell script from that folder is then started
 * with quoted paths, returning its exit code. ExtractPayload has to run before Install, because
 * Install expects install-mini.ps1 inside the source folder. Main just shows InstallerWindow until
 * it closes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace SelteNia
{
    internal static class Program
    {
        private const string PayloadPrefix = "MiniPayload.";
        internal static Stream OpenPayload(string name)
        {
            return typeof(Program).Assembly.GetManifestResourceStream(PayloadPrefix + name);
        }
        internal static void ExtractPayload(string destination)
        {
            Directory.CreateDirectory(destination);
            foreach (string resource in typeof(Program).Assembly.GetManifestResourceNames())
            {
                if (resource.StartsWith(PayloadPrefix, StringComparison.Ordinal))
                {
                    string name = resource.Substring(PayloadPrefix.Length);
                    // Names holding a directory part are refused so every file lands directly in
                    // destination; "MiniPayload.sub\a.ps1" gives "sub\a.ps1", whose file name
                    // "a.ps1" differs, so it throws.
                    if (name != Path.GetFileName(name) || name.Length == 0)
                    {
                        throw new InvalidDataException("Invalid installer resource.");
                    }
                    // CreateNew makes extraction throw if a file of that name already exists
                    // instead of overwriting it.
                    using (Stream source = OpenPayload(name), output = new FileStream(
                        Path.Combine(destination, name), FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        source.CopyTo(output);
                    }
                }
            }
        }

        private static string QuotePath(string path)
        {
            path = Path.GetFullPath(path);
            // An embedded quote can't be escaped in this argument string, so such paths are
            // refused.
            if (path.Contains("\""))
            {
                throw new ArgumentException("Invalid installation path.");
            }
            // Under the usual Windows argument parsing a trailing backslash would escape the
            // closing quote, so it is doubled: C:\Dir\ becomes "C:\Dir\\".
            if (path.EndsWith("\\", StringComparison.Ordinal))
            {
                path += "\\";
            }
            return "\"" + path + "\"";
        }

        internal static int Install(string source, string install, string progress)
        {
            var start = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory,
                    "WindowsPowerShell\\v1.0\\powershell.exe"),
                Arguments = "-NoLogo -NoProfile -NonInteractive " +
                    "-ExecutionPolicy Bypass -File " + QuotePath(Path.Combine(source, "install-mini.ps1")) +
                    " -SourceRoot " + QuotePath(source) + " -InstallPath " + QuotePath(install) +
                    " -ProgressPath " + QuotePath(progress),
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            using (Process process = Process.Start(start))
            {
                // Blocks until the script ends; ExitCode is only readable after exit.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [STAThread]
        private static int Main()
        {
            // Run blocks until the main window closes, after which Main returns 0 whatever
            // happened.
            new Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new InstallerWindow());
            return 0;
        }
    }
}
