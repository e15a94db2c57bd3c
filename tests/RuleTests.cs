/*
 * Checks LatestYml.Parse against accepted and refused channel files, and checks how BuildFileUri
 * joins a channel URL with a file name.
 */
using System;
using Xunit;

namespace SoldaTec
{
    // The rules the jobs rest on: what LatestYml.Parse accepts and refuses, and the channel's file URLs.
    public sealed class RuleTests
    {
        /// <summary>
        /// Has the length of a SHA-512 digest, so it passes the hash check without belonging to any
        /// file.
        /// </summary>
        private static readonly string Sha = Convert.ToBase64String(new byte[64]);

        [Fact]
        public void Parse_AcceptsChannelFile()
        {
            // The first top-level path wins, while the indented path, the nested files list, the
            // comment line, the quotes, the BOM and the CRLF endings are all ignored.
            ClientRelease release = LatestYml.Parse(
                "\uFEFFversion: '2.2.0'\r\n# Kanal stable\r\nfiles:\r\n  - url: Other.exe\r\n    sha512: x\r\n  path: Indented.exe\r\n"
                + "path: \"Evralin_Setup_2.2.0.exe\"\r\npath: Second.exe\r\nsha512: " + Sha + "\r\n");

            Assert.Equal("2.2.0", release.Version);
            Assert.Equal("Evralin_Setup_2.2.0.exe", release.Path);
            Assert.Equal(Sha, release.Sha512Base64);
            // A missing version gives an empty string, not an error.
            Assert.Equal(string.Empty, LatestYml.Parse("path: a.exe\nsha512: " + Sha).Version);
        }

        [Theory]
        [InlineData("version: 1\nsha512: {sha}", "path fehlt")]
        [InlineData("path: a.exe", "sha512 fehlt")]
        [InlineData("path: setup/a.exe\nsha512: {sha}", "ungültigen Dateinamen")]
        [InlineData("path: ..\nsha512: {sha}", "ungültigen Dateinamen")]
        [InlineData("path: a.exe\nsha512: kein*base64", "kein gültiger SHA-512-Wert")]
        [InlineData("path: a.exe\nsha512: AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA=", "kein gültiger SHA-512-Wert")]
        public void Parse_RefusesBadChannelFile(string text, string detail)
        {
            // {sha} becomes a valid hash, so each row fails only for its own reason.
            var ex = Assert.Throws<StarterException>(() => LatestYml.Parse(text.Replace("{sha}", Sha)));

            Assert.Contains(detail, ex.Message);
        }

        [Theory]
        [InlineData("http://127.0.0.1/kanal", "latest.yml", "http://127.0.0.1/kanal/latest.yml")]
        [InlineData("http://127.0.0.1/kanal/", "Evralin Setup#2.exe", "http://127.0.0.1/kanal/Evralin%20Setup%232.exe")]
        public void BuildFileUri_JoinsChannelAndEscapedName(string channel, string fileName, string expected)
        {
            // With or without a trailing slash the name lands under the channel, and a space and #
            // are escaped as %20 and %23.
            Assert.Equal(expected, ClientSetupDownloader.BuildFileUri(new Uri(channel), fileName).AbsoluteUri);
        }
    }
}
