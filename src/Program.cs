/*
 * Starts an Adapter for the configured server address, keeps it running until a console line is
 * read, then stops it.
 */
using System;
using System.Configuration;

namespace melteDor
{
    class Program
    {
        static void Main(string[] args)
        {
            Adapter adapter = new Adapter(ConfigurationManager.AppSettings["serverIp"]);
            adapter.start();
            Console.ReadLine();
            adapter.stop();
        }
    }
}
