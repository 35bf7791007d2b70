// Stand-in for the hive-log web service: `dotnet run --project stubs/BioServer -- PORT [registry.json]`, stopped by Ctrl+C.
using System;
using System.IO;
using System.Threading;

namespace HiveLog
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string registryPath = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "registry.json");
            var server = new BioServer(int.Parse(args[0]), registryPath);
            server.Start();
            Console.WriteLine("hive-log stand-in listening on " + server.Url + ", registry " + registryPath);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
        }
    }
}
