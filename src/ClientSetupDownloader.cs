/*
 * Reads latest.yml from the channel URL, parses it with LatestYml into a ClientRelease, downloads
 * the named setup into the temp directory under that file name, and checks its SHA-512. Transfer
 * failures from the fetcher become a StarterException with one shared network message. A checksum
 * mismatch raises its own StarterException. In both cases the file is deleted, so only a verified
 * path is ever returned.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SoldaTec
{
    // Holt das Installer-Setup des Kanals und prüft seine Prüfsumme.
    internal sealed class ClientSetupDownloader
    {
        /// <summary>
        /// Shared text for transfer failures of both latest.yml and the setup; the original
        /// exception stays attached as the inner exception.
        /// </summary>
        private const string NetworkError =
            "Evralin konnte nicht von get.evralin.de geladen werden. "
            + "Bitte Internetverbindung prüfen und erneut versuchen.";

        private readonly IHttpFetcher _fetcher;
        private readonly string _tempDirectory;

        public ClientSetupDownloader(IHttpFetcher fetcher, string tempDirectory)
        {
            _fetcher = fetcher;
            _tempDirectory = tempDirectory;
        }

        // Gibt den vollständigen Pfad des geprüften Setups zurück.
        public async Task<string> DownloadAsync(Uri channelUrl)
        {
            string yml;
            try
            {
                yml = await _fetcher.GetStringAsync(BuildFileUri(channelUrl, "latest.yml")).ConfigureAwait(false);
            }
            catch (Exception ex) when (IsTransferError(ex))
            {
                throw new StarterException(NetworkError, ex);
            }

            // Parse errors throw StarterException directly and are not caught here; at that point
            // no file has been written yet.
            ClientRelease release = LatestYml.Parse(yml);
            // LatestYml accepts only a bare file name, so the target stays inside _tempDirectory;
            // HttpFetcher opens it with FileMode.Create, replacing an older file of that name.
            string target = Path.Combine(_tempDirectory, release.Path);
            bool verified = false;

            try
            {
                try
                {
                    await _fetcher.DownloadFileAsync(BuildFileUri(channelUrl, release.Path), target).ConfigureAwait(false);
                    // Hashing sits inside the transfer try, so an IOException while reading the
                    // file back also ends in the network message.
                    verified = HasSha512(target, release.Sha512Base64);
                }
                catch (Exception ex) when (IsTransferError(ex))
                {
                    throw new StarterException(NetworkError, ex);
                }

                if (!verified)
                {
                    throw new StarterException(
                        "Die Prüfsumme des heruntergeladenen Evralin-Setups stimmt nicht. "
                        + "Die Datei wurde gelöscht. Bitte erneut versuchen.");
                }
            }
            finally
            {
                // Nur der finally-Block löscht — so bleibt keine ungeprüfte Datei liegen.
                if (!verified)
                {
                    // Also runs when the transfer throws, including exceptions not matched by
                    // IsTransferError, so a partly written file is removed as well.
                    TryDelete(target);
                }
            }

            return target;
        }

        public static Uri BuildFileUri(Uri channelUrl, string fileName)
        {
            return new Uri(
                channelUrl.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                    ? channelUrl
                    : new Uri(channelUrl.AbsoluteUri + "/"),
                Uri.EscapeDataString(fileName));
        }

        /// <summary>
        /// Exact, case-sensitive comparison of the Base64 text, so the value from latest.yml must
        /// be in the same standard padded form that Convert produces.
        /// </summary>
        public static bool HasSha512(string filePath, string expectedBase64)
        {
            using var sha = SHA512.Create();
            using var stream = File.OpenRead(filePath);
            return Convert.ToBase64String(sha.ComputeHash(stream)) == expectedBase64;
        }

        private static bool IsTransferError(Exception ex)
        {
            // Alle Transportfehler, die der Fetcher werfen kann — auch der eigene
            // Watchdog-Timeout und eine im Download geschlossene Datei-Handle.
            return ex is HttpRequestException
                || ex is WebException
                || ex is IOException
                || ex is UnauthorizedAccessException
                || ex is OperationCanceledException
                || ex is TimeoutException
                || ex is ObjectDisposedException;
        }

        private static void TryDelete(string path)
        {
            // Aufräumen ist Bonus — wenn die Datei (noch) nicht gelöscht werden
            // kann, darf das nicht die eigentliche Meldung verdrängen.
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Zugriff verweigert — erneut zu löschen ändert nichts.
            }
        }
    }
}
