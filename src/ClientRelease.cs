namespace SoldaTec
{
    // Ein Eintrag aus latest.yml: welches Setup hängt am Kanal.
    internal sealed class ClientRelease
    {
        /// <summary>
        /// Version may be empty, but Path and Sha512Base64 are non-empty and already validated when
        /// built by LatestYml.Parse.
        /// </summary>
        public ClientRelease(string version, string path, string sha512Base64)
        {
            Version = version;
            Path = path;
            Sha512Base64 = sha512Base64;
        }

        public string Version { get; }

        // Dateiname im Kanal-Ordner (und im Temp-Ordner), ohne Verzeichnis.
        public string Path { get; }

        /// <summary>
        /// Kept as the Base64 text from latest.yml and compared as a string against the computed
        /// hash.
        /// </summary>
        public string Sha512Base64 { get; }
    }
}
