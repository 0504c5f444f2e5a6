/*
 * Entry point that registers an event log source, logs the arguments and dispatches on them. No
 * arguments or a /background flag start AppServiceProxy, "/service <config>" runs the tunnel
 * service, and "connect" or "disconnect" with a config path call TunnelController. Only a
 * completed tunnel action or service run returns 0; every other path, including a caught
 * exception, returns 1.
 */
using System;

namespace CalriFen
{
    using System.Diagnostics;

    class Program
    {
        public static EventLog EventLogger { get; private set; }

        public static int Main(String[] args)
        {
            // Setting up event logger
            if (!EventLog.SourceExists("HelperLink")) EventLog.CreateEventSource("HelperLink", "BelneRio");
            // Entries are written under the HelperLink source, which the line above registers in
            // the BelneRio log when missing.
            EventLogger = new EventLog { Source = "HelperLink" };
            EventLogger.WriteEntry("Helper service is initializing");

            // Managing arguments
            try
            {
                EventLogger.WriteEntry(String.Join(",", args));
                // With no arguments, usage is printed but the program still runs in background
                // mode, and it returns 1 even then.
                if (args.Length == 0) {
                    System.Console.WriteLine("BelneRio Win32 CLI:");
                    System.Console.WriteLine("Usage: belnerio-win32-driverserver.exe <action> <configFile>");
                    System.Console.WriteLine("Example: belnerio-win32-driverserver.exe connect \\path\\to\\config");
                    System.Console.WriteLine("Example: belnerio-win32-driverserver.exe disconnect \\path\\to\\config");
                    System.Console.WriteLine("Example: belnerio-win32-driverserver.exe /background");
                    System.Console.WriteLine("Defaulting to background mode");
                    var serviceProxy = new AppServiceProxy();
                    serviceProxy.Start();
                    return 1;
                }
                else if (args.Length == 2)
                {
                    // A pair whose first word is not /service falls through to the checks below.
                    if (args[0] == "/service")
                    {
                        Tunnel.Service.Run(args[1]);
                        return 0;
                    }
                }
                else if (args.Length > 2)
                {
                    // With three or more arguments only a trailing /background is acted on here;
                    // otherwise control reaches the args[0] checks and ends at the final return 1
                    // because neither length branch below matches.
                    if (args[2] == "/background")
                    {
                        var serviceProxy = new AppServiceProxy();
                        serviceProxy.Start();
                        return 1;
                    }
                }
                // Reached with one argument, with two arguments other than /service, or with three
                // or more arguments that lack a trailing /background.
                if (args[0] == "/background")
                {
                    var serviceProxy = new AppServiceProxy();
                    serviceProxy.Start();
                    return 1;
                }
                else
                {
                    if (args.Length == 1)
                    {
                        string action = args[0];
                        if (action == "connect" || action == "disconnect")
                        {
                            System.Console.WriteLine("Action is specified, but missing config file");
                        }
                        else
                        {
                            System.Console.WriteLine("Unknown action");
                        }
                        return 1;
                    }
                    else if (args.Length == 2)
                    {
                        // For example, "connect C:\cfg\a.conf" brings the tunnel up with that file
                        // and returns 0.
                        string action = args[0];
                        switch (action)
                        {
                            case "connect":
                                TunnelController.ToggleUp(args[1]);
                                return 0;
                            case "disconnect":
                                TunnelController.ToggleDown(args[1]);
                                return 0;
                            default:
                                System.Console.WriteLine("Unknown action");
                                return 1;
                        }
                    }
                    return 1;
                }
            }
            catch (Exception e)
            {
                EventLogger.WriteEntry(e.ToString());
            }
            finally
            {
                // Runs after every return inside the try and after a caught exception, so the
                // logger is released on all paths.
                EventLogger.Dispose();
            }

            // Reached only after an exception has been logged.
            return 1;
        }
    }
}
