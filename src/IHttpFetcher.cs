using System;
using System.Threading.Tasks;

namespace SoldaTec
{
    // Abstraktion über HttpClient, damit das Holen von latest.yml und Setup
    // austauschbar ist.
    internal interface IHttpFetcher
    {
        /// <summary>
        /// Implementations must throw transfer errors of the types the downloader treats as network
        /// errors.
        /// </summary>
        Task<string> GetStringAsync(Uri uri);

        Task DownloadFileAsync(Uri uri, string targetPath);
    }
}
