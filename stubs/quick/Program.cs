// Stand-in for the quick-scan helper the service runs (Variables.QuickScanExeFile): `quick.exe <file>` writes to <file>
// the quick-scan targets of this machine, the program files of the running processes (distinct, one per line), then
// the end marker line "CBAV" (Variables.LandeFenTag) that ScanApi.QuickScan_Async waits for.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Quick
{
    public static class Program
    {
        private const string EndMarker = "CBAV";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: quick.exe <file>");
                return 1;
            }
            var targets = new List<string>();
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string file = process.MainModule?.FileName;
                    // kernel threads report a bare name, not a file
                    if (!string.IsNullOrEmpty(file) && Path.IsPathRooted(file))
                        targets.Add(file);
                }
                catch (Exception)
                {
                    // processes that are gone or not ours to inspect are left out
                }
                finally
                {
                    process.Dispose();
                }
            }
            string output = Path.DirectorySeparatorChar == '\\' ? args[0] : args[0].Replace('\\', Path.DirectorySeparatorChar);
            try
            {
                File.WriteAllLines(output, targets.Distinct(StringComparer.OrdinalIgnoreCase).Concat(new[] { EndMarker }));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"quick.exe: {ex.Message}");
                return 2;
            }
            return 0;
        }
    }
}
