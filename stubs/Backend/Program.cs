// STAND-IN for the SolneNix-Site backend (see BackendServer.cs): its command line.
using System;
using System.Threading;

namespace SolneNixBackend
{
    public class Program
    {
        public static void Main(string[] args)
        {
            BackendOptions options = new BackendOptions();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string value = args[i + 1];
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(value); break;
                    case "--key": options.Key = value; break;
                    case "--min-version": options.MinVersion = int.Parse(value); break;
                    case "--newest-version": options.NewestVersion = int.Parse(value); break;
                    case "--required": options.Required = int.Parse(value); break;
                    case "--auto-download": options.AutoDownload = int.Parse(value); break;
                    case "--auto-install": options.AutoInstall = int.Parse(value); break;
                    case "--installer": options.InstallerFile = value; break;
                    default: Console.Error.WriteLine("Unknown option " + args[i]); return;
                }
            }

            BackendServer server = new BackendServer(options);
            server.Start();
            Console.WriteLine("SolneNix-Site stand-in listening on http://127.0.0.1:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
