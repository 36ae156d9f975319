// Stand-in for a BIMserver, which can't be had here: runs BIMServerStandIn from the command line.
using System;
using System.IO;
using System.Threading;

namespace BIMServer
{
    /// <summary>
    /// dotnet run --project stubs/BIMServer -- PORT [TOKEN]
    /// Serves model.json on 127.0.0.1:PORT with TOKEN (default "local-token") until Enter, end of
    /// input or Ctrl+C.
    /// </summary>
    internal static class Program
    {
        private const string defaultToken = "local-token";

        private static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out port) || port < 1 || port > 65535)
            {
                Console.Error.WriteLine("usage: BIMServer PORT [TOKEN]   (TOKEN defaults to {0})", defaultToken);
                return 2;
            }
            string token = args.Length > 1 ? args[1] : defaultToken;

            BIMServerStandIn server = new BIMServerStandIn(port, token, Path.Combine(AppContext.BaseDirectory, "model.json"));
            server.start();
            Console.WriteLine("BIMserver stand-in listening on http://127.0.0.1:{0} (websocket ws://127.0.0.1:{0}/stream), token {1}", port, token);

            ManualResetEvent done = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                done.Set();
            };
            Thread input = new Thread(delegate ()
            {
                Console.In.ReadLine();
                done.Set();
            });
            input.IsBackground = true;
            input.Start();

            done.WaitOne();
            server.stop();
            return 0;
        }
    }
}
