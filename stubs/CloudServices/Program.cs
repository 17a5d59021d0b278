// Stand-in for the cloud storage services (Live Connect / SkyDrive, Yandex.Disk): serves FOLDER on 127.0.0.1:PORT.
// Usage: dotnet run --project stubs/CloudServices -- PORT FOLDER [ACCOUNT]
using System;
using System.Threading;

namespace CloudServices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: CloudServices PORT FOLDER [ACCOUNT]");
                return 2;
            }
            var server = new CloudServer(args[1], int.Parse(args[0]));
            if (args.Length > 2) server.Account = args[2];
            server.Start();
            Console.WriteLine("Cloud services on " + server.BaseUrl + " (set CLOUD_SERVICES_URL=" + server.BaseUrl + "), folder " + args[1]);
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
