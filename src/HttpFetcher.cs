using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SoldaTec
{
    // HttpClient mit Wächter-Timeout: der Header-Timeout deckelt jeden Request
    // bis einschließlich Antwort-Header, der Lese-Timeout (`idleTimeout`) die
    // Pausen zwischen den Body-Paketen darauf. Dazwischen können minutenlange
    // Phasen liegen.
    internal sealed class HttpFetcher : IHttpFetcher
    {
        /// <summary>
        /// Bounds each request up to and including the response headers; the body has no overall
        /// limit, only the idle timeout between reads.
        /// </summary>
        private static readonly TimeSpan HeaderTimeout = TimeSpan.FromSeconds(30);

        // Ein Client für den ganzen Starter. Body-Timeout macht der Lese-Wächter,
        // nicht der Client — der soll sich wegen einer langen Phase nicht selbst abbauen.
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly TimeSpan _idleTimeout;

        public HttpFetcher(TimeSpan? idleTimeout = null)
        {
            // Defaults to 60 seconds without data before a download is abandoned.
            _idleTimeout = idleTimeout ?? TimeSpan.FromSeconds(60);
        }

        public async Task<string> GetStringAsync(Uri uri)
        {
            using (var cts = new CancellationTokenSource(HeaderTimeout))
            using (var response = await Client.GetAsync(uri, cts.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // The header timeout token does not cover this body read, so a stalled latest.yml
                // body has no timeout here.
                return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
        }

        public async Task DownloadFileAsync(Uri uri, string targetPath)
        {
            using (var cts = new CancellationTokenSource(HeaderTimeout))
            using (var response = await Client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();

                using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var target = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    byte[] buffer = new byte[81920];
                    while (true)
                    {
                        Task<int> read = source.ReadAsync(buffer, 0, buffer.Length);
                        // A fresh delay per read means the limit applies to each pause, not the
                        // total time: a slow but steady download never times out.
                        if (await Task.WhenAny(read, Task.Delay(_idleTimeout)).ConfigureAwait(false) != read)
                        {
                            // Abbrechen + beobachten: die abgekoppelte Read-Task könnte
                            // sonst mit unbeobachtetem Fehler im Finalizer enden.
                            response.Dispose();
                            // Continuing only on fault reads the exception, so the abandoned read
                            // cannot surface as an unobserved task exception.
                            read.ContinueWith(
                                t => t.Exception,
                                TaskContinuationOptions.OnlyOnFaulted);
                            throw new TimeoutException(
                                string.Format("Seit {0:0} s keine Daten von {1}.", _idleTimeout.TotalSeconds, uri.Host));
                        }

                        int bytesRead = await read.ConfigureAwait(false);
                        // Zero bytes marks the end of the stream.
                        if (bytesRead == 0)
                        {
                            break;
                        }

                        await target.WriteAsync(buffer, 0, bytesRead).ConfigureAwait(false);
                    }
                }
            }
        }
    }
}
