using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SoldaTec
{
    // The starter's jobs through its own classes, joined as Program joins them, against a channel
    // served by an HttpListener on 127.0.0.1.
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// Only the match with the hash in latest.yml matters, so any bytes work here.
        /// </summary>
        private static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ Evralin-Setup 2.2.0");

        /// <summary>
        /// Writes the whole body without setting a content length.
        /// </summary>
        private static readonly Func<HttpListenerResponse, Task> ServeSetup = r => r.OutputStream.WriteAsync(Setup, 0, Setup.Length);

        /// <summary>
        /// xUnit creates one instance per test, so each test gets a fresh, empty folder.
        /// </summary>
        private readonly string _temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Recursive, so anything a test leaves behind goes too.
            Directory.Delete(_temp, true);
        }

        [Fact]
        public void StartClient_WithoutInstall_FallsBackToChannel()
        {
            // Saved so the finally block can put the process-wide variable back for other tests.
            string before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _temp);
            try
            {
                // The test expects false when XDG_DATA_HOME points at this empty folder.
                Assert.False(ClientLocator.TryStartClient());
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
            }
        }

        [Fact]
        public async Task Download_VerifiedSetup_LiesInTempFolder()
        {
            using (var channel = new Channel(Yml(Setup), ServeSetup))
            {
                string path = await Download(channel);

                // The file name comes from the path field of latest.yml and is joined to the
                // target folder.
                Assert.Equal(Path.Combine(_temp, "Evralin_Setup_2.2.0.exe"), path);
                Assert.Equal(Setup, File.ReadAllBytes(path));
            }
        }

        [Fact]
        public async Task Download_ChecksumMismatch_DeletesFile()
        {
            // latest.yml carries the hash of the single byte 1, while the server sends Setup.
            using (var channel = new Channel(Yml(new byte[] { 1 }), ServeSetup))
            {
                var ex = await Assert.ThrowsAsync<StarterException>(() => Download(channel));

                Assert.StartsWith("Die Prüfsumme des heruntergeladenen Evralin-Setups stimmt nicht.", ex.Message);
                // The mismatching file must not stay in the folder.
                Assert.Empty(Directory.GetFiles(_temp));
            }
        }

        [Fact]
        public async Task Download_NotFound_GivesNetworkMessageWithCause()
        {
            // With both parts null, every request answers 404.
            using (var channel = new Channel(null, null))
            {
                var ex = await Assert.ThrowsAsync<StarterException>(() => Download(channel));

                Assert.StartsWith("Evralin konnte nicht von get.evralin.de geladen werden.", ex.Message);
                // The message stays the same for the user, and the cause is kept as the inner
                // exception.
                Assert.IsType<HttpRequestException>(ex.InnerException);
            }
        }

        [Fact(Timeout = 10000)]
        public async Task Download_StalledBody_GivesNetworkMessageAndDeletesPartialFile()
        {
            // Cancelled after the assertion so the stalled handler can finish.
            var stall = new CancellationTokenSource();
            using (var channel = new Channel(Yml(Setup), async r =>
            {
                // Announces the full length but sends only 4 bytes, so the client keeps waiting
                // for the rest.
                r.ContentLength64 = Setup.Length;
                await r.OutputStream.WriteAsync(Setup, 0, 4).ConfigureAwait(false);
                // Pushes the headers and the first bytes out, so the client is already reading the
                // body when the delay starts.
                await r.OutputStream.FlushAsync().ConfigureAwait(false);
                await Task.Delay(Timeout.Infinite, stall.Token).ConfigureAwait(false);
            }))
            {
                // A 300 ms fetcher timeout stays well inside the test's 10000 ms limit.
                var ex = await Assert.ThrowsAsync<StarterException>(() => Download(channel, new HttpFetcher(TimeSpan.FromMilliseconds(300))));
                stall.Cancel();

                Assert.StartsWith("Evralin konnte nicht von get.evralin.de geladen werden.", ex.Message);
                Assert.IsType<TimeoutException>(ex.InnerException);
                // The partly written file is removed as well.
                Assert.Empty(Directory.GetFiles(_temp));
            }
        }

        private Task<string> Download(Channel channel, HttpFetcher fetcher = null)
        {
            return new ClientSetupDownloader(fetcher ?? new HttpFetcher(), _temp).DownloadAsync(channel.Url);
        }

        private static string Yml(byte[] setup)
        {
            using (var sha = SHA512.Create())
            {
                // Builds a channel file holding version, path and the Base64 SHA-512 of the given
                // bytes.
                return "version: 2.2.0\npath: Evralin_Setup_2.2.0.exe\nsha512: " + Convert.ToBase64String(sha.ComputeHash(setup)) + "\n";
            }
        }

        // Serves latest.yml and the setup under /kanal/; null parts and other names answer 404.
        private sealed class Channel : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();

            public Channel(string yml, Func<HttpListenerResponse, Task> setup)
            {
                // Binding to port 0 lets the system pick a free port, which is read and then
                // released for the HttpListener.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();

                // No trailing slash, so the downloader has to add one when joining file names.
                Url = new Uri("http://127.0.0.1:" + port + "/kanal");
                // HttpListener prefixes must end in a slash.
                _listener.Prefixes.Add(Url.AbsoluteUri + "/");
                _listener.Start();
                Task.Run(async () =>
                {
                    while (_listener.IsListening)
                    {
                        HttpListenerContext context = await _listener.GetContextAsync().ConfigureAwait(false);
                        // Each request runs on its own task, so a stalled handler doesn't block
                        // the accept loop.
                        _ = Task.Run(async () =>
                        {
                            // Only the last path segment decides which file is served.
                            string name = Path.GetFileName(context.Request.Url.AbsolutePath);
                            if (name == "latest.yml" && yml != null)
                            {
                                byte[] body = Encoding.UTF8.GetBytes(yml);
                                await context.Response.OutputStream.WriteAsync(body, 0, body.Length).ConfigureAwait(false);
                            }
                            else if (name == "Evralin_Setup_2.2.0.exe" && setup != null)
                            {
                                await setup(context.Response).ConfigureAwait(false);
                            }
                            else
                            {
                                context.Response.StatusCode = 404;
                            }

                            // Ends the response; a 404 goes out with an empty body.
                            context.Response.Close();
                        });
                    }
                });
            }

            public Uri Url { get; }

            public void Dispose()
            {
                _listener.Close();
            }
        }
    }
}
