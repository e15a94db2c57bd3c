using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace SoldaTec
{
    // Einstieg: startet den installierten Client, sonst das geprüfte Setup des Kanals.
    internal static class Program
    {
        // Erstes Argument: Kanal-URL; ohne Argument der Kanal auf get.evralin.de.
        private static async Task<int> Main(string[] args)
        {
            try
            {
                if (!ClientLocator.TryStartClient())
                {
                    var channelUrl = new Uri(args.Length > 0 ? args[0] : "https://get.evralin.de/");
                    string setup = await new ClientSetupDownloader(new HttpFetcher(), Path.GetTempPath())
                        .DownloadAsync(channelUrl).ConfigureAwait(false);
                    Process.Start(setup);
                }

                return 0;
            }
            catch (StarterException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
