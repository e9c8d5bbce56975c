/*
 * Entry point of the runner: starts the host with the config under ./BepInEx/config and reads
 * commands from standard input until quit or end of input.
 */
using System;
using System.IO;

internal static class Program
{
    private static void Main()
    {
        using (Host host = new Host(Path.Combine("BepInEx", "config")))
        {
            string line;
            while (!host.Quit && (line = Console.ReadLine()) != null)
            {
                host.Execute(line);
            }
        }
    }
}
