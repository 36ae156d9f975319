// Stand-in for the hosting app (the native app the viewer runs in): it receives each outlet message
// as one JSON text and prints it on one line to stdout.
using System;

namespace BIMUnity
{
    public static class HostingApp
    {
        public static void receive(string message)
        {
            Console.Out.WriteLine(message);
        }
    }
}
