// The device stand-in as a terminal program: starts the app (the assembly named by the first argument or
// the PHONE_APP environment variable, else PocketFtpServer), prints its page and takes one command a line.
using System;

namespace PhoneDevice
{
    static class Program
    {
        static int Main(string[] args)
        {
            using (var device = new Device(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("PHONE_APP")))
            {
                Console.WriteLine(device.Start());
                Console.WriteLine(Device.Help);
                string line;
                while (device.IsRunning && (line = Console.ReadLine()) != null)
                    if (line.Trim().Length > 0)
                        Console.WriteLine(device.Run(line));
            }
            return 0;
        }
    }
}
