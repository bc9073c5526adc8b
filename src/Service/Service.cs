/*
 * Defines two Windows services that each run a work loop on a separate thread: Service runs Engine
 * with data under Config.DataDir, and ServerService runs LocalServer on Program.Port. OnStart sets
 * up logging before starting the thread. OnStop sets the stop event the loop was given and waits
 * up to 30 seconds for the thread to end.
 */
using System;
using System.ServiceProcess;
using System.Threading;

namespace TlacomatEngine
{
    /// Služba Windows TlacomatEngine: slučka enginu na vlastnom vlákne, kým ju služby nezastavia.
    sealed class Service : ServiceBase
    {
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        Thread main;

        public Service() { ServiceName = Config.ServiceName; }

        protected override void OnStart(string[] args)
        {
            Log.Init(Config.DataDir);
            main = new Thread(() => new Engine(stop).Run()) { Name = "engine" };
            main.Start();
        }

        protected override void OnStop()
        {
            stop.Set();
            // main is null if OnStart never ran; after 30 seconds OnStop returns even if the loop
            // has not finished.
            main?.Join(TimeSpan.FromSeconds(30));
        }
    }

    /// Služba Windows TlacomatServer: lokálny webserver (PHP) na porte z príkazového riadka.
    sealed class ServerService : ServiceBase
    {
        readonly ManualResetEvent stop = new ManualResetEvent(false);
        Thread main;

        public ServerService() { ServiceName = "TlacomatServer"; }

        protected override void OnStart(string[] args)
        {
            Log.Init(LocalServer.DataDir);
            main = new Thread(() => new LocalServer(stop, Program.Port).Run()) { Name = "server" };
            main.Start();
        }

        protected override void OnStop()
        {
            stop.Set();
            // As in Service, an unfinished server loop does not hold OnStop beyond 30 seconds.
            main?.Join(TimeSpan.FromSeconds(30));
        }
    }
}
