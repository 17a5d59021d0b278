// Stand-in for a paired Bluetooth device (a PC or phone) that receives files by OBEX Object Push, on 127.0.0.1:PORT.
// Usage: dotnet run --project stubs/ObexPeer -- PORT FOLDER [NAME]
using System;
using System.Threading;

namespace ObexPeer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: ObexPeer PORT FOLDER [NAME]");
                return 2;
            }
            string name = args.Length > 2 ? args[2] : "ObexPeer";
            using (var receiver = new ObexReceiver(args[1], int.Parse(args[0])))
            {
                receiver.Received += (s, file) => Console.WriteLine("received " + file.Name + " (" + file.Length + " bytes)");
                receiver.Start();
                Console.WriteLine("OBEX push receiver on 127.0.0.1:" + receiver.Port + ", saving to " + args[1]
                                  + " (set PHONE_BLUETOOTH_PEERS=" + name + "=127.0.0.1:" + receiver.Port + ")");
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
