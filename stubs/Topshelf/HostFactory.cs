// Stand-in for Topshelf, which NuGet does not serve here. It runs the service from the console:
// builds it, starts it, waits for Ctrl+C, stops it. Run-as, start mode, recovery and names mean
// something only to the Windows service manager; they are kept as settings and the names printed.
using System;
using System.Collections.Generic;
using System.Threading;
using Topshelf.Runtime;

namespace Topshelf
{
    public static class HostFactory
    {
        /// <summary>
        /// Topshelf's HostFactory.Run returns a TopshelfExitCode and reads command-line verbs such
        /// as install; this stub returns nothing, reads no arguments and always runs the service in
        /// the console.
        /// </summary>
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);
            host.Run();
        }
    }

    public class HostConfigurator
    {
        public HostSettings Settings { get; } = new HostSettings();
        Action<HostSettings> run;

        public void Service<T>(Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            run = service.Run;
        }

        public void RunAsLocalSystem() { Settings.RunAs = "LocalSystem"; }
        public void StartAutomatically() { Settings.StartMode = "Automatic"; }
        public void EnableServiceRecovery(Action<ServiceRecoveryConfigurator> configure) { configure(Settings.Recovery); }
        public void SetDescription(string description) { Settings.Description = description; }
        public void SetDisplayName(string displayName) { Settings.DisplayName = displayName; }
        public void SetServiceName(string serviceName) { Settings.ServiceName = serviceName; }

        internal void Run()
        {
            if (run == null)
                throw new InvalidOperationException("No service was configured.");
            run(Settings);
        }
    }

    public class ServiceConfigurator<T> where T : class
    {
        Func<string, T> factory;
        Action<T> start;
        Action<T> stop;

        public void ConstructUsing(Func<string, T> factory) { this.factory = factory; }
        public void WhenStarted(Action<T> start) { this.start = start; }
        public void WhenStopped(Action<T> stop) { this.stop = stop; }

        internal void Run(HostSettings settings)
        {
            T service = factory(settings.ServiceName);
            using (var stopping = new ManualResetEvent(false))
            {
                ConsoleCancelEventHandler onCancel = (sender, e) => { e.Cancel = true; stopping.Set(); };
                Console.CancelKeyPress += onCancel;
                Console.WriteLine("Starting {0} ({1})", settings.DisplayName, settings.ServiceName);
                start?.Invoke(service);
                Console.WriteLine("{0} is running; press Ctrl+C to stop.", settings.ServiceName);
                stopping.WaitOne();
                Console.CancelKeyPress -= onCancel;
            }
            Console.WriteLine("Stopping {0}", settings.ServiceName);
            stop?.Invoke(service);
        }
    }

    public class ServiceRecoveryConfigurator
    {
        public List<int> RestartDelaysInMinutes { get; } = new List<int>();
        public int ResetPeriodInDays { get; private set; }

        public void RestartService(int delayInMinutes) { RestartDelaysInMinutes.Add(delayInMinutes); }
        public void SetResetPeriod(int days) { ResetPeriodInDays = days; }
    }
}

namespace Topshelf.Runtime
{
    public class HostSettings
    {
        public string ServiceName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string RunAs { get; set; }
        public string StartMode { get; set; }
        public ServiceRecoveryConfigurator Recovery { get; } = new ServiceRecoveryConfigurator();
    }
}
