using System;

namespace HpHwDiagLauncher
{
    public class Program
    {
        public static int Main(string[] args)
        {
            Helper helper = new Helper();
            helper.LogEvent += (sender, msg) => Console.WriteLine(msg);

            switch (args.Length > 0 ? args[0] : "")
            {
                case "status":
                    return helper.IsRegistered() ? 0 : 1;

                case "install":
                    return helper.TryInstall() ? 0 : 1;

                case "uninstall":
                    return helper.TryUninstall() ? 0 : 1;

                case "launch":
                    if (args.Length > 1)
                    {
                        return helper.TryLaunch(string.Join(" ", args, 1, args.Length - 1)) ? 0 : 1;
                    }

                    return helper.TryLaunch() ? 0 : 1;

                case "clearlog":
                    helper.ClearLog();
                    return 0;

                case "log":
                    helper.AttachEventLogger();
                    Console.ReadLine();
                    return 0;

                default:
                    Console.WriteLine("Usage: launcher status|install|uninstall|launch [ARGS...]|clearlog|log");
                    return 2;
            }
        }
    }
}
