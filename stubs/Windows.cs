// Stand-in for Windows, the launcher's host, which does not run here: one console program whose
// first argument names the program it stands in for (cmd's start of a hpdiags: URI, the protocol
// handler with the diagnostics application behind it, the setup program, which records the product
// that msiexec removes, and PowerShell's Appx cmdlets). It works on Mono's real registry and event
// log, as the launcher does.
using System;
using System.Diagnostics;
using System.Linq;
using Microsoft.Win32;

public class Windows
{
    private const string LogName = "HP Diagnostics";
    private const string Source = "Diagnostics";
    private const string ProductsKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    private const string ProductCode = "{4AB09AE2-1501-4500-ABD3-2DEEEB91BFAA}";

    public static int Main(string[] args)
    {
        switch (args[0])
        {
            // cmd /c start "" hpdiags://ARGS
            case "cmd":
                return Open(args[4]);

            case "hpdiags:":
                return Open(args.Length > 1 ? args[1] : "hpdiags:");

            case "HPHWDiag_setup.exe":
                Registry.ClassesRoot.CreateSubKey(@"hpdiags\shell\open\command").Close();
                Registry.LocalMachine.CreateSubKey(ProductsKey + ProductCode).Close();
                if (!EventLog.SourceExists(Source))
                {
                    EventLog.CreateEventSource(Source, LogName);
                }

                return 0;

            // msiexec /x {CODE}
            case "msiexec":
                if (Registry.LocalMachine.OpenSubKey(ProductsKey + args[2]) == null)
                {
                    Console.WriteLine("msiexec: " + args[2] + " is not installed");
                    return 1605;
                }

                Registry.LocalMachine.DeleteSubKey(ProductsKey + args[2]);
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
