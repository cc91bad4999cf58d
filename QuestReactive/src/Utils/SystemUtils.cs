/*
 * Runs external programs and returns their standard output. It uses that to read a per-user
 * identifier with each platform's own tool: whoami on Windows, id on Linux and dscl on macOS. The
 * platform checks use RuntimeInformation and fall back to Environment.OSVersion if that call
 * throws.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Quest.Reactive.Utils
{
    public static class SystemUtils
    {
        public static string RunExternFile(string fileName, string arguments)
        {
            using (Process process = new Process())
            {
                ProcessStartInfo si = new ProcessStartInfo
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    FileName = fileName,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    Arguments = arguments
                };

                process.StartInfo = si;
                StringBuilder output = new StringBuilder();
                // Each output line is appended without its line break, so callers get multi-line
                // output as one joined string. The final event carries null Data, which appends
                // nothing.
                process.OutputDataReceived += new DataReceivedEventHandler(
                    (sender, e) =>
                    {
                        output.Append(e.Data);
                    });
                process.Start();
                process.BeginOutputReadLine();
                // The parameterless WaitForExit also waits for the asynchronous output events to
                // finish, so the builder is complete when it is read. Start throws if the program
                // cannot be launched, and that exception reaches the caller.
                process.WaitForExit();
                return output.ToString();
            }
        }

        // try to get the unique user ID
        public static string GetUserID()
        {
            string userID = null;
            if (SystemUtils.IsWindows())
            {
                userID = GetWinUserID();
            }
            else if (SystemUtils.IsLinux())
            {
                userID = GetLinuxUID();
            }
            else if (SystemUtils.IsMacOSX())
            {
                userID = GetOSXUID();
            }
            // Null on platforms other than the three checked.
            return userID;
        }

        private static string GetWinUserID()
        {
            // csv format
            // "<domain id>\\<user name>","<user id>"
            string[] lines = RunExternFile("whoami.exe", "/user /fo csv").Split(new char[] { '\n', ',' });
            string userId = null;
            if (lines.Length >= 3)
            {
                userId = lines[2].Trim();
                userId = userId.Trim(new char[] {'"'});
            }

            return userId;
        }

        internal static string GetLinuxUID()
        {
            // the easiest one
            // id -u can return just the id
            return RunExternFile("/usr/bin/id","-u");
        }

        internal static string GetOSXUID()
        {
            // dscl . -read /users/${USER} GeneratedUID
            string arg = @". -read ""/users/" + Environment.UserName.Replace("\"", string.Empty) + @""" GeneratedUID";
            string response = RunExternFile("dscl", arg);
            string userId = null;
            string[] parts = response.Split(new char[] { ':' });
            // A reply of the form "GeneratedUID: value" splits into exactly two parts; any other
            // shape gives null.
            if (parts.Length == 2)
            {
                userId = parts[1].Trim();
            }
            return userId;
        }

        public static bool IsWindows()
        {
            try
            {
                return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
            }
            catch
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT;
            }
        }

        public static bool IsLinux()
        {
            try
            {
                return RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            }
            catch
            {
                return Environment.OSVersion.Platform == PlatformID.Unix;
            }
        }

        public static bool IsMacOSX()
        {
            try
            {
                return RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
            }
            catch
            {
                return Environment.OSVersion.Platform == PlatformID.MacOSX;
            }
        }
    }
}
