/*
 * Finds the client executable under the user's local application data folder and starts it,
 * returning false without starting anything when that file does not exist.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace SoldaTec
{
    internal static class ClientLocator
    {
        public static string GetClientExePath(string localAppData)
        {
            return Path.Combine(localAppData, "Programs", "evralin-client", "Evralin.exe");
        }

        public static bool TryStartClient()
        {
            string exe = GetClientExePath(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
            if (!File.Exists(exe))
            {
                return false;
            }

            // The working directory is the executable's own folder, and the returned process
            // handle, which may be null, is released at once because nothing waits on the client.
            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = Path.GetDirectoryName(exe)
            })?.Dispose();
            return true;
        }
    }
}
