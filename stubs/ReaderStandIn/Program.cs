// Stand-in for the RFID reader device: starts StandInReader on the address given, 127.0.0.1 by
// default, with tags.txt and reader-settings.txt beside this program.
using System;
using System.IO;

namespace ReaderStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string tags = Path.Combine(folder, "tags.txt");
            string settings = Path.Combine(folder, "reader-settings.txt");
            Console.WriteLine($"Tag field and GPI levels: {tags} (read on every use, so edits show at once)");
            Console.WriteLine($"Saved settings: {settings}");
            new StandInReader(tags, settings, Console.Out).Run(args.Length > 0 ? args[0] : "127.0.0.1");
        }
    }
}
