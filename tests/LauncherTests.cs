using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace HpHwDiagLauncher.Tests
{
    // The tests share Mono's registry and event log, so they stay in one class, which xunit runs
    // one test at a time. Each runs the launcher from its start, stubs/run.
    public class LauncherTests
    {
        private const string Source = "Diagnostics";

        private static readonly string RunPath = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "run"));

        static LauncherTests()
        {
            // The log that stubs/run points the launcher at when nothing else is set.
            if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
            {
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" +
                    Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".mono", "eventlog"));
            }
        }

        public LauncherTests()
        {
            Registry.ClassesRoot.DeleteSubKeyTree("hpdiags", false);
        }

        private static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo(RunPath, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
        }

        private static (int Code, string Output) Run(string arguments)
        {
            using (Process process = Start(arguments))
            {
                // Reading to the end also waits for the stand-ins that the launcher started.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void StatusCountsOnlyAProtocolKeyWithSubkeys()
        {
            Assert.Equal(1, Run("status").Code);

            Registry.ClassesRoot.CreateSubKey("hpdiags").Close();
            Assert.Equal(1, Run("status").Code);
        }

        [Fact]
        public void InstallRunsSetupOnlyWhenNotInstalled()
        {
            var install = Run("install");
            Assert.Equal(0, install.Code);
            using (RegistryKey command = Registry.ClassesRoot.OpenSubKey(@"hpdiags\shell\open\command"))
            {
                Assert.NotNull(command);
            }

            var status = Run("status");
            Assert.Equal(0, status.Code);
            Assert.Contains("Legacy installer detected.", status.Output);

            var again = Run("install");
            Assert.Equal(0, again.Code);
            Assert.Contains("Already installed.", again.Output);
            Assert.DoesNotContain("executing", again.Output);
        }

        [Fact]
        public void LaunchHandsItsArgumentsToTheProtocolHandler()
        {
            Run("install");

            var launch = Run("launch A B");
            Assert.Equal(0, launch.Code);
            Assert.Contains("opened hpdiags://A B" + Environment.NewLine, launch.Output);
        }

        [Fact]
        public void BareLaunchOpensTheProtocolAlone()
        {
            Run("install");

            var launch = Run("launch");
            Assert.Equal(0, launch.Code);
            Assert.Contains("opened hpdiags:" + Environment.NewLine, launch.Output);
        }

        [Fact]
        public void LaunchRefusesWithoutInstallAndForQuoteOrPercent()
        {
            var uninstalled = Run("launch A");
            Assert.Equal(1, uninstalled.Code);
            Assert.DoesNotContain("opened", uninstalled.Output);

            Run("install");
            foreach (string arguments in new[] { "launch a\\\"b", "launch a%b" })
            {
                var launch = Run(arguments);
                Assert.Equal(1, launch.Code);
                Assert.Contains("TryLaunch failed: arguments contain invalid characters.", launch.Output);
                Assert.DoesNotContain("opened", launch.Output);
            }
        }

        [Fact]
        public void LaunchOpensNothingWhileTheApplicationRuns()
        {
            Run("install");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string application = Path.Combine(folder, "HpHwDiagA");
            File.Copy("/bin/sleep", application);

            using (Process running = Process.Start(application, "60"))
            {
                try
                {
                    var launch = Run("launch A");
                    Assert.Equal(0, launch.Code);
                    Assert.Contains("Application is already running.", launch.Output);
                    Assert.DoesNotContain("opened", launch.Output);
                }
                finally
                {
                    running.Kill();
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void UninstallRemovesTheLegacyInstall()
        {
            Run("install");

            Assert.Equal(0, Run("uninstall").Code);
            using (RegistryKey protocol = Registry.ClassesRoot.OpenSubKey("hpdiags"))
            {
                Assert.Null(protocol);
            }

            Assert.Equal(0, Run("uninstall").Code);

            // The protocol key without the product behind it: msiexec fails, and so does uninstall.
            Registry.ClassesRoot.CreateSubKey(@"hpdiags\shell\open\command").Close();
            Assert.Equal(1, Run("uninstall").Code);
        }

        [Fact]
        public void UninstallRemovesOnlyThePackageInstall()
        {
            const string AppsKey = @"Software\RegisteredApplications";
            bool existed;
            using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(AppsKey))
            {
                existed = apps != null;
            }

            using (RegistryKey apps = Registry.CurrentUser.CreateSubKey(AppsKey))
            {
                apps.SetValue("LauncherTestsPackage", "AD2F1837.HPPCHardwareDiagnosticsWindows");
                apps.SetValue("LauncherTestsOther", "Other.Application");
            }

            try
            {
                var status = Run("status");
                Assert.Equal(0, status.Code);
                Assert.Contains("Appx installer detected.", status.Output);

                Assert.Equal(0, Run("uninstall").Code);
                Assert.Equal(1, Run("status").Code);
                using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(AppsKey))
                {
                    Assert.Equal("Other.Application", apps.GetValue("LauncherTestsOther"));
                }
            }
            finally
            {
                using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(AppsKey, true))
                {
                    apps.DeleteValue("LauncherTestsPackage", false);
                    apps.DeleteValue("LauncherTestsOther", false);
                }

                if (!existed)
                {
                    Registry.CurrentUser.DeleteSubKey(AppsKey);
                }
            }
        }

        [Fact]
        public void LogPrintsEntriesWrittenAfterItStarted()
        {
            Run("install");
            string expected = "Information: " + Source + " - followed by the launcher";
            var lines = new ConcurrentQueue<string>();

            using (Process log = Start("log"))
            {
                log.OutputDataReceived += (sender, e) => lines.Enqueue(e.Data);
                log.BeginOutputReadLine();

                Stopwatch clock = Stopwatch.StartNew();
                while (!lines.Contains(expected) && clock.Elapsed < TimeSpan.FromSeconds(30))
                {
                    EventLog.WriteEntry(Source, "followed by the launcher");
                    Thread.Sleep(500);
                }

                log.StandardInput.Close();
                Assert.True(log.WaitForExit(10000));
                Assert.Equal(0, log.ExitCode);
            }

            Assert.Contains(expected, lines);
        }

        [Fact]
        public void ClearLogLeavesNoEntries()
        {
            Run("install");
            EventLog.WriteEntry(Source, "to be cleared");

            Assert.Equal(0, Run("clearlog").Code);
            using (EventLog log = new EventLog("HP Diagnostics"))
            {
                Assert.Empty(log.Entries);
            }
        }
    }
}
