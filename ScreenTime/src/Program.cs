/*
 * Picks a run mode from the arguments: exit 1 off Windows, reset logon hours, run in a console
 * until Enter, or run as a service.
 */
using System.ServiceProcess;
using ScreenTime.Service;

if (!OperatingSystem.IsWindows())
{
    return 1;
}

if (args.Contains("--reset-logon-hours"))
{
    WindowsPlatform.ResetLogonHours(new Log(true));
    return 0;
}

if (args.Contains("--console"))
{
    var service = new ScreenTimeService(console: true);
    service.StartInteractive();
    Console.WriteLine("ScreenTime running in console mode. Press Enter to stop.");
    Console.ReadLine();
    service.StopInteractive();
    return 0;
}

// Blocks until the service control manager stops the service.
ServiceBase.Run(new ScreenTimeService(console: false));
return 0;
