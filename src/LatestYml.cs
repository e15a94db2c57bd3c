using System;
using System.Collections.Generic;
using System.IO;
using static System.String;

namespace SoldaTec
{
    // Mini-YAML-Leser für die latest.yml des Kanals — Erwartungsformat,
    // nicht generisches YAML:
    //
    //   version: 2.2.0
    //   files:
    //     - url: Evralin_Setup_2.2.0.exe
    //       sha512: <Base64>
    //   path: Evralin_Setup_2.2.0.exe
    //   sha512: <Base64>
    //
    // Der Starter nutzt nur die Top-Level-Keys `version`, `path` und `sha512`;
    // eingerückte Zeilen wie die `files:`-Liste werden übersprungen.
    internal static class LatestYml
    {
        public static ClientRelease Parse(string text)
        {
            // Keys are case-sensitive, so "Path:" does not count as "path:".
            var values = new Dictionary<string, string>(StringComparer.Ordinal);

            // The byte-order mark is stripped so the first key still matches; null input is
            // treated as empty and ends in the missing-path error.
            foreach (string rawLine in (text ?? Empty).TrimStart('\uFEFF').Split('\n'))
            {
                // Splitting on '\n' and trimming '\r' accepts both LF and CRLF files.
                string line = rawLine.TrimEnd('\r');
                if (line.Length == 0)
                {
                    continue;
                }

                // Top-Level-Key: erste Spalte, kein Einrücken, kein Listen-Strich.
                if (char.IsWhiteSpace(line[0]) || line[0] == '-' || line[0] == '#')
                {
                    continue;
                }

                int colon = line.IndexOf(':');
                // A colon at position zero means an empty key, so such lines are skipped along
                // with lines without a colon.
                if (colon <= 0)
                {
                    continue;
                }

                string key = line.Substring(0, colon).Trim();
                if (!values.ContainsKey(key))
                {
                    // "Erster Wert gewinnt" — ein Server mit doppeltem
                    // `path:` darf den Download nicht umlenken.
                    values[key] = Unquote(line.Substring(colon + 1).Trim());
                }
            }

            string version;
            values.TryGetValue("version", out version);

            string path;
            if (!values.TryGetValue("path", out path) || path.Length == 0)
            {
                throw Invalid("Die Datei latest.yml nennt kein Setup (path fehlt).");
            }

            string sha512;
            if (!values.TryGetValue("sha512", out sha512) || sha512.Length == 0)
            {
                throw Invalid("Die Datei latest.yml nennt keine Prüfsumme (sha512 fehlt).");
            }

            // Nur der Dateiname: das Setup liegt neben latest.yml im Kanal und
            // kommt flach in den Temp-Ordner, also ohne `\`, `/`, `.` und `..`-Segmente.
            if (path == "." || path == ".." || !path.Equals(Path.GetFileName(path), StringComparison.Ordinal)
                || path.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw Invalid("Die Datei latest.yml nennt einen ungültigen Dateinamen: " + path);
            }

            byte[] hashBytes;
            try
            {
                hashBytes = Convert.FromBase64String(sha512);
            }
            catch (FormatException)
            {
                hashBytes = null;
            }

            // SHA-512 yields exactly 64 bytes; any other length or invalid Base64 is rejected
            // before download rather than failing the check afterwards.
            if (hashBytes == null || hashBytes.Length != 64)
            {
                throw Invalid("Die Prüfsumme in latest.yml ist kein gültiger SHA-512-Wert.");
            }

            // A missing version becomes empty, never null.
            return new ClientRelease(version ?? Empty, path, sha512);
        }

        private static string Unquote(string value)
        {
            if (value.Length >= 2 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
            {
                return value.Substring(1, value.Length - 2);
            }

            return value;
        }

        private static StarterException Invalid(string detail)
        {
            return new StarterException(
                detail + " Bitte später erneut versuchen oder den Support verständigen.");
        }
    }
}
