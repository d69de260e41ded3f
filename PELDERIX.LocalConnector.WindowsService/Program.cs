/*
 * Entry point: sets up log4net, then either runs a console connection test or hosts LinkService as
 * a Windows service through Topshelf. The service runs as LocalSystem, starts automatically and is
 * set to restart itself after failures.
 */
using System;
using PELDERIX.LocalConnector.Service;
using log4net;
using Topshelf;
using Topshelf.Runtime;

namespace PELDERIX.LocalConnector.WindowsService
{
    class Program
    {
        private static readonly ILog log = LogManager.GetLogger("*");

        static void Main(string[] args)
        {
            log4net.Config.XmlConfigurator.Configure();

            // Console mode starts only when the first argument is exactly "/console",
            // case-sensitive; in that mode LinkService is never created.
            if (args.Length > 0 && args[0] == "/console")
            {
                new AppService().TestConnection();

                Console.WriteLine("Press x and ENTER to exit.");
                // Keeps the process alive until a line reading "x" is entered, ignoring case and
                // surrounding spaces.
                while (Console.ReadLine().Trim().ToLower() != "x") { }

                return;
            }

            HostFactory.Run(x =>
            {
                x.Service<LinkService>(s =>
                {
                    s.ConstructUsing(name => new LinkService());
                    s.WhenStarted(tc => tc.Start());
                    s.WhenStopped(tc => tc.Stop());
                });
                x.RunAsLocalSystem();
                x.StartAutomatically();
                // Topshelf counts these values in minutes and days: the first and second failures
                // each restart the service after 1 minute, and the failure count resets after 1
                // day.
                x.EnableServiceRecovery(r =>
                {
                    r.RestartService(1);
                    r.RestartService(1);
                    r.SetResetPeriod(1);
                });

                x.SetDescription("RenraVik Local Connector Service");
                x.SetDisplayName("RenraVik Local Connector");
                // This is the name service control commands use; it differs from the display name.
                x.SetServiceName("CALVINIA");
            });
        }
    }
}
