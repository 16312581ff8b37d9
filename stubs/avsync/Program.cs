// Stand-in for the security-centre registration helper the service runs (Variables.AvSyncExeFile, from WSC.SendMsg):
// `avsync.exe <message>` (register, enable, snooze, disable, expired) registers nothing with the OS; it appends one
// line "<time> <message>" to avsync.log in the service's log folder (Variables.LogFolder) and exits 0, or 1 when it
// was given no message or could not record it.
using System;
using System.IO;

namespace AvSync
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string message = string.Join(" ", args).Trim();
            if (message.Length == 0)
            {
                Console.Error.WriteLine("usage: avsync.exe <message>");
                return 1;
            }
            // The same folder as Variables.LogFolder: CommonApplicationData\LandeFen\logs\
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LandeFen", "logs");
            try
            {
                Directory.CreateDirectory(logFolder);
                File.AppendAllText(Path.Combine(logFolder, "avsync.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"avsync.exe: {ex.Message}");
                return 1;
            }
            return 0;
        }
    }
}
