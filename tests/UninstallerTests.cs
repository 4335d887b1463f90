using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PrimShowUninstallerShell;
using Xunit;

namespace PrimShowUninstaller.Tests
{
    // Run through stubs/run under an X display, as the README's test command does.
    public class UninstallerTests : IDisposable
    {
        private readonly string scratch = Path.Combine(Path.GetTempPath(), "uninstaller-tests", Guid.NewGuid().ToString("N"));
        private readonly string exe = typeof(Program).Assembly.Location;

        public UninstallerTests()
        {
            Directory.CreateDirectory(Path.Combine(scratch, "tmp"));
        }

        public void Dispose()
        {
            Directory.Delete(scratch, true);
        }

        [Theory]
        [InlineData("Uninstall.exe", 7)]
        // Only the Uninstall*.exe fallback finds this name.
        [InlineData("Uninstall Other.exe", 9)]
        public void SilentUninstallRunsTheFoundUninstallerAndReturnsItsExitCode(string name, int exitCode)
        {
            string install = WriteUninstaller(name, exitCode);

            Assert.Equal(exitCode, RunExe(exe, "/S --from-temp --install-dir \"" + install + "\""));
            Assert.Equal("/S", ReadRan(install));
        }

        [Fact]
        public void SilentUninstallWithoutAnUninstallerReturnsTwo()
        {
            Assert.Equal(2, RunExe(exe, "/S --from-temp --install-dir \"" + scratch + "\""));
        }

        [Fact]
        public void InstalledExeRelaunchesFromTempThatUninstallsAndIsRemovedAfterwards()
        {
            string install = WriteUninstaller("Uninstall.exe", 0);
            string installedExe = Path.Combine(install, "resources", "PrimShowUninstaller.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(installedExe));
            File.Copy(exe, installedExe);

            Assert.Equal(0, RunExe(installedExe, "/S"));
            string copies = Path.Combine(scratch, "tmp", "PrimShowStudioUninstaller");
            Assert.True(WaitFor(() => File.Exists(Path.Combine(install, "ran")) && Directory.GetDirectories(copies).Length == 0));
            Assert.Equal("/S", ReadRan(install));
        }

        [Fact]
        public void SilentUninstallClosesTheRunningApp()
        {
            string install = WriteUninstaller("Uninstall.exe", 0);
            string app = Path.Combine(scratch, "PrimShow");
            File.Copy("/bin/sleep", app);
            MakeExecutable(app);
            ProcessStartInfo startInfo = new ProcessStartInfo(app, "60");
            startInfo.UseShellExecute = false;

            using (Process running = Process.Start(startInfo))
            {
                Assert.Equal(0, RunExe(exe, "/S --from-temp --install-dir \"" + install + "\""));
                Assert.True(running.HasExited);
            }
        }

        [Fact]
        public void UninstallInTheWindowRunsTheUninstallerAndShowsTheResult()
        {
            string install = WriteUninstaller("Uninstall.exe", 0);

            using (UninstallerForm form = new UninstallerForm(new string[] { "--install-dir", install, "--from-temp" }))
            {
                form.Show();
                form.AcceptButton.PerformClick();
                Assert.True(WaitFor(() =>
                {
                    Application.DoEvents();
                    return ((Button)form.CancelButton).Text == "Close";
                }));
                Assert.Equal("/S", ReadRan(install));
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text == "The application was removed.");
            }
        }

        [Fact]
        public void ClosingTheWindowWithoutUninstallingRemovesTheTempCopyFolder()
        {
            string tempRoot = Path.Combine(scratch, "copy");
            Directory.CreateDirectory(tempRoot);

            UninstallerForm form = new UninstallerForm(new string[] { "--temp-root", tempRoot });
            form.Show();
            form.CancelButton.PerformClick();
            Assert.True(WaitFor(() => !Directory.Exists(tempRoot)));
        }

        // The app's own uninstaller, standing in an install folder: it records its arguments in the
        // folder it runs in and exits with the given code.
        private string WriteUninstaller(string name, int exitCode)
        {
            string install = Path.Combine(scratch, "install");
            Directory.CreateDirectory(install);
            string path = Path.Combine(install, name);
            File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > ran\nexit " + exitCode + "\n");
            MakeExecutable(path);
            return install;
        }

        private static void MakeExecutable(string path)
        {
            using (Process chmod = Process.Start("chmod", "+x \"" + path + "\""))
            {
                chmod.WaitForExit();
            }
        }

        private static string ReadRan(string install)
        {
            return File.ReadAllText(Path.Combine(install, "ran")).Trim();
        }

        private int RunExe(string path, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + path + "\" " + arguments);
            startInfo.UseShellExecute = false;
            startInfo.EnvironmentVariables["TMPDIR"] = Path.Combine(scratch, "tmp");
            using (Process process = Process.Start(startInfo))
            {
                Assert.True(process.WaitForExit(60000));
                return process.ExitCode;
            }
        }

        private static bool WaitFor(Func<bool> done)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                if (DateTime.UtcNow > deadline)
                {
                    return false;
                }

                Thread.Sleep(50);
            }

            return true;
        }
    }
}
