// Stand-in for the exchange's REST API and the licence server: starts the stand-in on the URL given
// (http://127.0.0.1:5050 by default) with the data of data.json, and runs until stopped.
using System;
using System.IO;

namespace BitmexStub
{
    class Program
    {
        static void Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "http://127.0.0.1:5050";
            Server server = new Server(Path.Combine(AppContext.BaseDirectory, "data.json"));
            Console.WriteLine("Listening on " + server.Start(url));
            server.WaitForShutdown();
        }
    }
}
