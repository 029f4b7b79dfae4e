// Stand-in for Windows, the launcher's host, which does not run here: one console program whose
// first argument names the program it stands in for (cmd's start, the hpdiags: protocol handler
// with the diagnostics application behind it, the setup program, msiexec and PowerShell's Appx
// cmdlets). It works on Mono's real registry and event log, as the launcher does.
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

public class Windows
{
    private const string LogName = "HP Diagnostics";
    private const string Source = "Diagnostics";

    public static int Main(string[] args)
    {
        switch (args[0])
        {
            // cmd /c start ["" title] TARGET [ARGS...]
            case "cmd":
                int target = args[3] == "" ? 4 : 3;
                if (args[target].StartsWith("hpdiags:"))
                {
                    return Open(args[target]);
                }

                Process.Start(new ProcessStartInfo(args[target],
                    string.Join(" ", args.Skip(target + 1).Select(a => "\"" + a + "\"")))
                    {
                        UseShellExecute = false
                    });
                return 0;

            case "hpdiags:":
                return Open(args.Length > 1 ? args[1] : "hpdiags:");

            case "HPHWDiag_setup.exe":
                Registry.ClassesRoot.CreateSubKey(@"hpdiags\shell\open\command").Close();
                if (!EventLog.SourceExists(Source))
                {
                    EventLog.CreateEventSource(Source, LogName);
                }

                return 0;

            // msiexec /x {CODE}
            case "msiexec":
                Registry.ClassesRoot.DeleteSubKeyTree("hpdiags");
                Console.WriteLine("msiexec: uninstalled " + args[2]);
                return 0;

            // powershell Get-AppxPackage NAME | Remove-AppxPackage
            case "powershell":
                using (RegistryKey apps = Registry.CurrentUser.OpenSubKey(@"Software\RegisteredApplications", true))
                {
                    foreach (string name in apps.GetValueNames().Where(n => apps.GetValue(n).ToString().Contains(args[2])).ToArray())
                    {
                        apps.DeleteValue(name);
                    }
                }

                return 0;
        }

        Console.WriteLine("Windows: no stand-in for " + string.Join(" ", args));
        return 1;
    }

    private static int Open(string uri)
    {
        string message = "The diagnostics application opened " + uri;
        EventLog.WriteEntry(Source, message, EventLogEntryType.Information);
        Console.WriteLine(message);
        return 0;
    }
}
