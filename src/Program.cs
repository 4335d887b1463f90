/*
 * Uninstalls PrimShow by relaunching a copy of this executable from a fresh temp folder, then
 * either running the NSIS uninstaller silently or opening a window. The first launch copies itself
 * and, when the executable sits in a "resources" folder, infers the install directory and looks
 * for the NSIS uninstaller there. It passes both to the copy as --install-dir and
 * --nsis-uninstaller, along with --from-temp and --temp-root, then exits. In silent mode the copy
 * kills running PrimShow processes, runs the uninstaller with /S, waits for it, and exits with its
 * code. A detached cmd.exe then deletes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PrimShowUninstallerShell
{
    internal static class Program
    {
        /// <summary>
        /// Declares the user32 call that marks the process as DPI aware, so WinForms draws at the
        /// monitor's real resolution instead of being bitmap-scaled.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        [STAThread]
        private static void Main(string[] args)
        {
            // Runs before any window is created, because DPI awareness has to be set before the
            // first window exists.
            SetProcessDPIAware();

            // Replaces a null array with an empty one, so the helpers below always get an array.
            string[] launchArgs = args ?? new string[0];
            // The --from-temp flag marks the relaunched copy, and checking it stops the copy from
            // relaunching again in a loop. If the copy or the start fails, TryRestartFromTemp
            // returns false and this process carries on from where it was launched.
            if (!HasArg(launchArgs, "--from-temp") && TryRestartFromTemp(launchArgs))
            {
                return;
            }

            if (IsSilentMode(launchArgs))
            {
                // Environment.Exit hands the uninstaller's result, or 1 or 2 from
                // RunSilentUninstall, back to whatever launched this process.
                Environment.Exit(RunSilentUninstall(launchArgs));
                return;
            }

            Application.EnableVisualStyles();
            // This must run before the first window is created, or WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new UninstallerForm(launchArgs));
        }

        private static bool TryRestartFromTemp(string[] args)
        {
            try
            {
                string current = Assembly.GetExecutingAssembly().Location;
                // A new GUID folder per launch means two copies never share or overwrite each
                // other's executable.
                string tempRoot = Path.Combine(
                    Path.GetTempPath(),
                    "PrimShowStudioUninstaller",
                    Guid.NewGuid().ToString("N")
                );
                Directory.CreateDirectory(tempRoot);
                string tempExe = Path.Combine(tempRoot, "PrimShowUninstaller.exe");
                File.Copy(current, tempExe, true);

                string argumentLine = BuildArgumentLine(args);
                // This is computed from the original location. Once the copy runs from the temp
                // folder, it can no longer infer the install directory, so the value is passed
                // along explicitly.
                string installDir = InferInstallDirFromExecutable(current);

                // Options the caller already gave are left alone and not added a second time.
                if (!HasArg(args, "--install-dir") && !string.IsNullOrWhiteSpace(installDir))
                {
                    argumentLine += " --install-dir " + Quote(installDir);
                }

                if (!HasArg(args, "--nsis-uninstaller") && !string.IsNullOrWhiteSpace(installDir))
                {
                    string nsisUninstaller = FindNsisUninstaller(installDir);
                    if (!string.IsNullOrWhiteSpace(nsisUninstaller))
                    {
                        argumentLine += " --nsis-uninstaller " + Quote(nsisUninstaller);
                    }
                }

                // Appended last so the copy knows it is the relaunched one and which folder to
                // delete when it is done.
                argumentLine += " --from-temp --temp-root " + Quote(tempRoot);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = tempExe;
                // Trim removes the leading space left when args was empty and only appended
                // options follow.
                startInfo.Arguments = argumentLine.Trim();
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                Process.Start(startInfo);
                return true;
            }
            catch
            {
                // Any failure, such as an unwritable temp path or a copy or start error, means no
                // relaunch took place.
                return false;
            }
        }

        private static string InferInstallDirFromExecutable(string executablePath)
        {
            try
            {
                string resourcesDir = Path.GetDirectoryName(executablePath);

                // Example: C:\Apps\PrimShow\resources\PrimShowUninstaller.exe gives
                // C:\Apps\PrimShow. Any other parent folder name gives "".
                if (string.Equals(Path.GetFileName(resourcesDir), "resources", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetDirectoryName(resourcesDir);
                }
            }
            catch
            {
            }

            return "";
        }

        /// <summary>
        /// Tries to locate the NSIS uninstaller inside the install directory.
        /// Default NSIS uninstaller name is "Uninstall &lt;ProductName&gt;.exe".
        /// Falls back to "Uninstall.exe" or any "Uninstall*.exe".
        /// </summary>
        private static string FindNsisUninstaller(string installDir)
        {
            if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
            {
                return "";
            }

            // The exact names are tried in this order, and the first file that exists wins.
            string[] candidates = new string[]
            {
                "Uninstall.exe",
                "Uninstall PrimShow.exe",
                "Uninstall PrimShowStudio.exe"
            };

            for (int i = 0; i < candidates.Length; i++)
            {
                string candidate = Path.Combine(installDir, candidates[i]);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            try
            {
                // Only the top level of installDir is searched, and the first file returned is
                // used.
                string[] found = Directory.GetFiles(installDir, "Uninstall*.exe", SearchOption.TopDirectoryOnly);
                if (found.Length > 0)
                {
                    return found[0];
                }
            }
            catch
            {
            }

            return "";
        }

        private static string BuildArgumentLine(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return "";
            }

            string result = "";
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0)
                {
                    result += " ";
                }

                // Every argument is quoted, even one without spaces, so empty strings and embedded
                // quotes survive the relaunch unchanged.
                result += Quote(args[i]);
            }

            return result;
        }

        private static string Quote(string value)
        {
            // Embedded quotes are backslash-escaped to match how the .NET argument parser splits
            // the relaunch line, and the backslashes before a quote, or before the closing quote,
            // are doubled so that they stay backslashes. Null becomes an empty quoted argument.
            string escaped = Regex.Replace(ToStringOrEmpty(value), "(\\\\*)\"", "$1$1\\\"");
            // Example: a"b becomes "a\"b", and C:\dir\ becomes "C:\dir\\" so the closing quote is
            // not escaped.
            return "\"" + Regex.Replace(escaped, "(\\\\+)\\z", "$1$1") + "\"";
        }

        private static string ToStringOrEmpty(object value)
        {
            if (value == null)
            {
                return "";
            }

            return value.ToString();
        }

        private static bool HasArg(string[] args, string name)
        {
            for (int i = 0; args != null && i < args.Length; i++)
            {
                // Only an exact, case-insensitive match of a whole token counts. A form such as
                // --install-dir=X is not recognized.
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsSilentMode(string[] args)
        {
            for (int i = 0; args != null && i < args.Length; i++)
            {
                string arg = args[i] ?? "";
                // Four spellings are accepted, all case-insensitive, so /s and --SILENT also
                // select silent mode.
                if (string.Equals(arg, "/S", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "-S", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "--silent", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(arg, "/silent", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        internal static int RunSilentUninstall(string[] args)
        {
            string installDir = GetArg(args, "--install-dir");
            if (string.IsNullOrWhiteSpace(installDir))
            {
                // Falls back to inference, which only works when this executable still runs from
                // inside a "resources" folder.
                installDir = InferInstallDirFromExecutable(Assembly.GetExecutingAssembly().Location);
            }

            string nsisUninstaller = GetArg(args, "--nsis-uninstaller");
            if (string.IsNullOrWhiteSpace(nsisUninstaller))
            {
                nsisUninstaller = FindNsisUninstaller(installDir);
            }

            if (string.IsNullOrWhiteSpace(nsisUninstaller) || !File.Exists(nsisUninstaller))
            {
                // Exit code 2 means no uninstaller was named or found, or the named file does not
                // exist. Nothing is started in that case.
                return 2;
            }

            try
            {
                // Stop running PrimShow apps and wait briefly.
                // This avoids Windows file locks when NSIS removes e.g. ffmpeg.dll.
                CloseRunningPrimShowProcesses();

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = nsisUninstaller;
                // /S is the NSIS switch for a silent uninstall.
                startInfo.Arguments = "/S";
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                if (!string.IsNullOrWhiteSpace(installDir) && Directory.Exists(installDir))
                {
                    startInfo.WorkingDirectory = installDir;
                }

                using (Process process = Process.Start(startInfo))
                {
                    // Cleanup is scheduled only after the uninstaller has exited, so the temp copy
                    // stays in place for its whole run.
                    process.WaitForExit();
                    ScheduleTempCleanup(GetArg(args, "--temp-root"));
                    return process.ExitCode;
                }
            }
            catch
            {
                ScheduleTempCleanup(GetArg(args, "--temp-root"));
                // Exit code 1 covers any exception from killing processes or starting the
                // uninstaller.
                return 1;
            }
        }

        /// <summary>
        /// A normal NSIS uninstall is not enough when PrimShow still has the main
        /// executable or packaged native modules loaded. Close all known PrimShow
        /// process names that belong to the installed app, then wait a bit so
        /// NSIS can delete resources safely.
        /// </summary>
        private static void CloseRunningPrimShowProcesses()
        {
            // Recorded so the kill loop never ends this process, even if its name matches.
            int currentProcessId = Process.GetCurrentProcess().Id;

            KillProcessesByName("PrimShowStudio", currentProcessId);
            KillProcessesByName("PrimShow", currentProcessId);
        }

        private static void KillProcessesByName(string name, int currentProcessId)
        {
            try
            {
                // Each name is handled in turn. Every match is killed and waited on for up to 3.5
                // seconds before the next one.
                Process[] processes = Process.GetProcessesByName(name);
                for (int i = 0; i < processes.Length; i++)
                {
                    Process process = processes[i];
                    try
                    {
                        // The finally block still disposes the process when continue leaves the
                        // try.
                        if (process.Id == currentProcessId)
                        {
                            continue;
                        }

                        process.Kill();
                        process.WaitForExit(3500);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        process.Dispose();
                    }
                }
            }
            catch
            {
            }
        }

        internal static void ScheduleTempCleanup(string tempRoot)
        {
            if (string.IsNullOrWhiteSpace(tempRoot) || !Directory.Exists(tempRoot))
            {
                return;
            }

            // A quote would break the quoting around the path on the cmd line, and a percent sign
            // could be expanded by cmd, so either one skips cleanup.
            if (tempRoot.IndexOf('"') >= 0 || tempRoot.IndexOf('%') >= 0)
            {
                return;
            }

            try
            {
                ProcessStartInfo cleanupStartInfo = new ProcessStartInfo();
                cleanupStartInfo.FileName = "cmd.exe";
                // ping -n 2 waits about one second so this process can exit and release its
                // executable in the folder. The & makes rmdir run whatever ping returns.
                cleanupStartInfo.Arguments = "/C ping -n 2 127.0.0.1 > nul & rmdir /S /Q " + Quote(tempRoot);
                cleanupStartInfo.UseShellExecute = false;
                cleanupStartInfo.CreateNoWindow = true;
                // The cleanup process is not waited on. It keeps running after this process exits.
                Process.Start(cleanupStartInfo);
            }
            catch
            {
            }
        }

        internal static string GetArg(string[] args, string name)
        {
            // The first occurrence of the name wins. Example: ["--install-dir", "C:\App"] gives
            // "C:\App".
            for (int i = 0; args != null && i < args.Length; i++)
            {
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        return args[i + 1] ?? "";
                    }

                    // A name given as the last token, with no value after it, reads as empty.
                    return "";
                }
            }

            return "";
        }
    }
}
