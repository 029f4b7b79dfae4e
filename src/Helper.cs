using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.Win32;

namespace HpHwDiagLauncher
{
    public class Helper
    {
        private const string CUSTOMPROTOCOLKEY = "hpdiags";
        private const string EVENTVIEWER_LOG_NAME = "HP Diagnostics";

        private EventHandler<string> logEvent;

        public string ApplicationName { get; private set; }

        public event EventHandler<string> LogEvent
        {
            add { logEvent += value; }
            remove { logEvent -= value; }
        }

        public Helper()
        {
        }

        public void Write(string msg)
        {
            logEvent?.Invoke(this, msg);
        }

        /// <summary>
        /// Sets ApplicationName as a side effect, and TryUninstall and ApplicationIsRunning depend
        /// on that, so call this before either.
        /// </summary>
        public bool IsRegistered()
        {
            // The protocol key counts as a legacy install only when it has subkeys; an empty key
            // left behind does not.
            RegistryKey hkcrKey = Registry.ClassesRoot.OpenSubKey(CUSTOMPROTOCOLKEY);

            var UwpKey = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications");
            string uwpKeyValue = null;

            if (null != UwpKey)
            {
                // Each value under RegisteredApplications is matched by substring against the
                // store package family name; the first hit is enough.
                uwpKeyValue = UwpKey.GetValueNames()
                    .Select(n => { return UwpKey.GetValue(n).ToString(); })
                    .Where(v => v.Contains("AD2F1837.HPPCHardwareDiagnosticsWindows")).FirstOrDefault();
                UwpKey.Close();
            }

            // The legacy check comes first, so when both installs are present ApplicationName
            // names the legacy process and uninstall takes the msi path.
            bool legacy = hkcrKey != null && hkcrKey.SubKeyCount > 0;
            hkcrKey?.Close();

            if (legacy)
            {
                // ApplicationName is also the process name that ApplicationIsRunning matches, so
                // it must agree with the executable name of each install type.
                ApplicationName = "HpHwDiagA";
                Write("Information: Legacy installer detected.");
                return true;
            }

            else if (uwpKeyValue != null)
            {
                ApplicationName = "HpHwDiag";
                Write("Information: Appx installer detected.");
                return true;
            }

            return false;
        }

        public void ClearLog()
        {
            // Clear empties the entire shared log, not only entries written by this tool.
            EventLog hpDiagsLog = new EventLog()
            {
                Log = EVENTVIEWER_LOG_NAME
            };
            hpDiagsLog.Clear();
            hpDiagsLog.Dispose();
        }

        public bool TryLaunch(string args)
        {
            if (!IsRegistered())
            {
                return false;
            }

            if (ApplicationIsRunning())
            {
                Write("Information: Application is already running.");
                return true;
            }

            // Quotes and percent signs are refused because the URI is placed inside a quoted
            // cmd.exe argument, where a quote would end the string and percent would trigger
            // variable expansion.
            if (args != null && args.IndexOfAny(new[] { '"', '%' }) >= 0)
            {
                Write("TryLaunch failed: arguments contain invalid characters.");
                return false;
            }

            // The arguments become the path part of a hpdiags: URI, which the shell resolves to
            // whichever application registered the protocol.
            string uri = string.Format("{0}://{1}", CUSTOMPROTOCOLKEY, args);

            try
            {
                // Going through "cmd /c start" hands the URI to the shell's protocol handler; the
                // empty first quoted argument is the window title that start expects before a
                // quoted target.
                Process.Start(
                    new ProcessStartInfo("cmd", string.Format("/c start \"\" \"{0}\"", uri))
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        CreateNoWindow = true
                    });

                return true;
            }
            catch (Exception e)
            {
                Write("TryLaunch failed with exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens the bare protocol with no arguments, so the process start relies on the shell's
        /// protocol association.
        /// </summary>
        public bool TryLaunch()
        {
            if (!IsRegistered())
            {
                return false;
            }

            if (ApplicationIsRunning())
            {
                Write("Information: Application is already running.");
                return true;
            }

            try
            {
                Process process = new Process();
                process.StartInfo.LoadUserProfile = true;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                process.StartInfo.FileName = "hpdiags:";

                process.Start();
                return true;
            }
            catch (Exception e)
            {
                Write("TryLaunch failed with exception " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true when nothing is registered, so uninstalling an absent app counts as
        /// success.
        /// </summary>
        public bool TryUninstall()
        {
            if (!IsRegistered())
            {
                return true;
            }

            if (ApplicationName == "HpHwDiagA")
            {
                Write("Information: uninstalling using msi uninstall.");
                return TryUninstallMsi();
            }

            else if (ApplicationName == "HpHwDiag")
            {
                Write("Information: uninstalling APPX.");
                return TryUninstallAppx();
            }

            Write("Information: unknown application name.");
            return false;
        }

        private bool TryUninstallMsi()
        {
            try
            {
                Process process = Process.Start(
                    new ProcessStartInfo("msiexec", "/x \"{4AB09AE2-1501-4500-ABD3-2DEEEB91BFAA}\"")
                    {
                        UseShellExecute = true,
                        Verb = "runas",
                        CreateNoWindow = true
                    });

                process.WaitForExit();

                return process.ExitCode == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool TryUninstallAppx()
        {
            string cmd = "Get-AppxPackage AD2F1837.HPPCHardwareDiagnosticsWindows | Remove-AppxPackage";
            Write(string.Format("Information: executing: powershell {0}", cmd));

            try
            {
                Process.Start(
                    new ProcessStartInfo("powershell", cmd)
                    {
                        CreateNoWindow = true
                    }).WaitForExit();

                Write("Completed");

                // Success is judged by the registration being gone, not by the PowerShell exit
                // code.
                return !IsRegistered();
            }
            catch
            {
                return false;
            }
        }

        private static AutoResetEvent signal = new AutoResetEvent(false);

        private bool ApplicationIsRunning()
        {
            foreach (var p in Process.GetProcesses())
            {
                if (p.ProcessName.Equals(ApplicationName))
                {
                    return true;
                }
            }

            return false;
        }

        public static string GetExecutablePath()
        {
            return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        }

        public string GetAppxFilePath()
        {
            string executingDir = GetExecutablePath();

            // Exactly one package file must sit beside this executable; zero or several return an
            // empty string, which callers treat as missing.
            string[] appx = Directory.GetFiles(executingDir, "*.appx");

            if (appx.Count() == 0)
            {
                Write("Error: No appx file found in " + executingDir);
                return "";
            }

            else if (appx.Count() > 1)
            {
                Write("Error: Multiple appx files found. Please remove unwanted appx files and start over.");
                return "";
            }

            return appx[0];
        }

        public bool TryInstall()
        {
            if (IsRegistered())
            {
                Write("Information: Already installed.");
                return true;
            }

            var osInfo = Environment.OSVersion;

            // Only a major version of 10 takes the package route; any other reported version falls
            // back to the setup executable.
            if (osInfo.Version.Major == 10)
            {
                Write("Information: Windows 10 detected. Attemtping to install from APPX.");
                return TryInstallAppx();
            }

            Write(string.Format("Information: Windows {0} detected. Attemtping to install using hphwdiag_setup.exe.", osInfo.Version.ToString()));

            return TryInstallMsi();
        }

        public bool TryInstallAppx()
        {
            if (IsRegistered())
            {
                Write("Information: Already installed.");
                return true;
            }

            string installer = GetAppxFilePath();
            if (installer == "")
            {
                Write("Error: Appx installer missing.");
                return false;
            }

            // Single quotes are doubled so the path stays one PowerShell single-quoted literal,
            // e.g. C:\it's\a.appx becomes 'C:\it''s\a.appx'.
            string cmd = string.Format("-Command Add-AppxPackage '{0}'", installer.Replace("'", "''"));

            Write(string.Format("Information: executing: powershell {0}", cmd));


            try
            {
                Process.Start(
                    new ProcessStartInfo("powershell", cmd)
                    {
                        CreateNoWindow = true
                    }).WaitForExit();

                Write("Completed");

                // Install success means the registration checks now pass, whatever exit code the
                // installer returned.
                return IsRegistered();
            }
            catch
            {
                return false;
            }
        }

        public bool TryInstallMsi()
        {
            if (IsRegistered())
            {
                Write("Information: Already installed.");
                return true;
            }

            string installer = Path.Combine(GetExecutablePath(), "HPHWDiag_setup.exe");

            if (!File.Exists(installer))
            {
                Write("Error: HPHWDiag_setup.exe missing.");
                return false;
            }

            Write(string.Format("Information: executing {0}", installer));

            try
            {
                Process.Start(installer).WaitForExit();

                Write("Completed");

                return IsRegistered();
            }
            catch
            {
                return false;
            }
        }

        public void AttachEventLogger()
        {
            // The EventLog instance is not stored; events keep arriving only while
            // EnableRaisingEvents stays set on it.
            EventLog hpDiagsLog = new EventLog()
            {
                Log = EVENTVIEWER_LOG_NAME
            };

            hpDiagsLog.EntryWritten += new EntryWrittenEventHandler(HpDiagsLog_EntryWritten);
            hpDiagsLog.EnableRaisingEvents = true;
        }

        private void HpDiagsLog_EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            Write(string.Format("{0}: {1} - {2}", e.Entry.EntryType, e.Entry.Source, e.Entry.Message));
            // Signalled once per forwarded entry so a waiting thread can tell that a new log
            // message arrived.
            signal.Set();
        }
    }
}
