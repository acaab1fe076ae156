using BrameTia;
using System;
using System.Threading;

namespace BrameTiaService
{
    /// <summary>
    /// Starts the service in the working directory, which holds the component DLLs and the
    /// configuration, and runs it until Ctrl+C or a stop signal.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            MPECServiceInterface service = new MPECServiceInterface();
            if (!service.Initialize())
            {
                return 1;
            }
            service.Start();

            ManualResetEvent stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => stopped.Set();
            stopped.WaitOne();
            NLog.LogManager.Shutdown();
            return 0;
        }
    }
}
