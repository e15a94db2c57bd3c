// Stand-in for the two Windows programs the starter launches: the installed client
// (Programs/evralin-client/Evralin.exe) and the channel's setup. Built with Mono's mcs; it only
// says who it is and where it runs, then exits.
using System;
using System.Reflection;

internal static class StandIn
{
    private static void Main()
    {
        Console.WriteLine("Stand-in gestartet: {0}", Assembly.GetEntryAssembly().Location);
        Console.WriteLine("Arbeitsordner: {0}", Environment.CurrentDirectory);
    }
}
