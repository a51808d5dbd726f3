/*
 * Command-line entry point for a Windows service. The first argument picks one of five commands:
 * install, uninstall, start, stop or run in the console. With no arguments, a DriveService is
 * handed to the service control manager. Start and Stop act on the installed service "DiskacheSvc"
 * through ServiceController, then wait up to 30 seconds for the target status.
 */
namespace VeldeDor.Diskache.Service
{
    using System;
    using System.Collections.Generic;
    using System.Configuration.Install;
    using System.Reflection;
    using System.ServiceProcess;
    using System.Threading;

    static class ServiceProgram
    {
        static readonly Dictionary<string, Action> commands = new Dictionary<string, Action>
        {
            { "-install", Install },
            { "-uninstall", Uninstall },
            { "-start", Start },
            { "-stop", Stop },
            { "-run", Run },
        };

        static int Main(string[] args)
        {
            // Logging is configured before any command runs, so commands and the hosted service
            // both log with the same setup.
            log4net.Config.XmlConfigurator.Configure();

            Thread.CurrentThread.Name = "Main";
            // Only the first argument is examined, because either branch returns on the first
            // pass; for example "-start -stop" runs only Start.
            foreach (var arg in args)
            {
                if (commands.ContainsKey(arg))
                {
                    commands[arg]();
                    return 0;
                }
                Console.Error.WriteLine("unknown command: {0}", arg);
                // An unrecognised first argument gives exit code 1 and runs nothing.
                return 1;
            }

            // Reached only with no arguments; ServiceBase.Run blocks while the service control
            // manager drives the service.
            ServiceBase.Run(new DriveService());
            return 0;
        }

        static string ServiceExe => Assembly.GetExecutingAssembly().Location;

        /// <summary>
        /// The "/u" switch makes InstallHelper uninstall the installers found in the assembly at
        /// ServiceExe.
        /// </summary>
        static void Uninstall() => ManagedInstallerClass.InstallHelper(new string[] { "/u", ServiceExe });

        static void Install() => ManagedInstallerClass.InstallHelper(new string[] { ServiceExe });

        /// <summary>
        /// Hosts the service in this console process by calling its Start and Stop directly, with
        /// no service control manager.
        /// </summary>
        static void Run()
        {
            var service = new DriveService();
            service.Start();
            Console.WriteLine("Service is running. Press Enter to stop.");
            Console.ReadLine();
            service.Stop();
        }

        static void Start()
        {
            const int timeoutSeconds = 30;
            var timeout = new TimeSpan(0, 0, timeoutSeconds);
            var service = new ServiceController("DiskacheSvc");

            if (service.Status == ServiceControllerStatus.Running)
            {
                Console.WriteLine("service is already running");
                return;
            }

            Console.Write("starting...");
            try
            {
                // A failed start request is printed but does not end the method; the wait and
                // final status report still run.
                service.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FAIL");
                Console.Error.WriteLine("{0}", ex);
            }
            try
            {
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }
            if (service.Status == ServiceControllerStatus.Running)
                Console.WriteLine("OK");
            else
                Console.Error.WriteLine(service.Status);
        }

        static void Stop()
        {
            const int timeoutSeconds = 30;
            var timeout = new TimeSpan(0, 0, timeoutSeconds);
            var service = new ServiceController("DiskacheSvc");

            if (service.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("service is already stopped");
                return;
            }

            Console.Write("stopping...");
            try
            {
                // As in Start, a failed stop request is printed and the 30-second wait still
                // follows.
                service.Stop();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("FAIL");
                Console.Error.WriteLine("{0}", ex);
            }
            try
            {
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
            }
            if (service.Status == ServiceControllerStatus.Stopped)
                Console.WriteLine("OK");
            else
                Console.Error.WriteLine(service.Status);
        }
    }
}
