// Stand-in for the scan-engine SDK (Avira.SavapiNET): the definitions updater. It reads the update source from
// --internet-srvs= (a file: URL or a local folder holding savapi\signatures.vdf), installs a newer definitions file into
// --install-dir and appends its result to the --log= file. Nothing is fetched from the network.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Avira.SavapiNET
{
    public class SavapiUpdater
    {
        public event EventHandler<UpdateFinishedEventArgs> UpdateFinished;

        /// <summary>
        /// Raises UpdateFinished before returning: OK when newer definitions were installed, AvNoModulesUpdate when the
        /// installed ones are as new, InternalError when the source is not a reachable folder or holds no valid file.
        /// </summary>
        public void UpdateEngine(string updaterExe, string args)
        {
            var options = new Dictionary<string, string>();
            foreach (Match m in Regex.Matches(args ?? "", "--(?<k>[A-Za-z-]+)(?:=(?:\"(?<v>[^\"]*)\"|(?<v>\\S*)))?"))
                options[m.Groups["k"].Value] = m.Groups["v"].Value;

            Status result;
            string note;
            try
            {
                result = Install(options, updaterExe, out note);
            }
            catch (Exception ex)
            {
                result = Status.InternalError;
                note = ex.Message;
            }
            options.TryGetValue("internet-srvs", out string source);
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} source '{source}': {result}: {note}";
            Savapi.Log(result == Status.InternalError ? LoggingLevel.ERROR : LoggingLevel.INFO, "Update " + line);
            if (options.TryGetValue("log", out string log) && log.Length > 0)
            {
                try
                {
                    log = Savapi.FixPath(log);
                    Directory.CreateDirectory(Path.GetDirectoryName(log));
                    File.AppendAllText(log, line + Environment.NewLine);
                }
                catch (Exception)
                {
                }
            }
            UpdateFinished?.Invoke(this, new UpdateFinishedEventArgs { UpdateResult = result });
        }

        private static Status Install(Dictionary<string, string> options, string updaterExe, out string note)
        {
            options.TryGetValue("internet-srvs", out string source);
            string sourceFolder = null;
            if (!string.IsNullOrEmpty(source))
                sourceFolder = Uri.TryCreate(source, UriKind.Absolute, out Uri uri) ? (uri.IsFile ? uri.LocalPath : null) : Savapi.FixPath(source);
            if (sourceFolder == null)
            {
                note = "only a file: URL or a local folder can be an update source";
                return Status.InternalError;
            }
            Definitions offered = Definitions.Load(Path.Combine(sourceFolder, "savapi"));
            string installFolder = options.TryGetValue("install-dir", out string dir) && dir.Length > 0 ? Savapi.FixPath(dir) : Path.GetDirectoryName(Savapi.FixPath(updaterExe));
            Version installed = InstalledVersion(installFolder);
            if (installed >= offered.Version)
            {
                note = $"installed definitions {installed} are not older than {offered.Version}";
                return Status.AvNoModulesUpdate;
            }
            Directory.CreateDirectory(installFolder);
            File.Copy(Path.Combine(Savapi.FixPath(offered.Folder), Definitions.FileName), Path.Combine(installFolder, Definitions.FileName), true);
            note = $"definitions {offered.Version} installed into '{installFolder}' (were {installed})";
            return Status.OK;
        }

        /// <summary>0.0.0.0 when the folder holds no readable definitions, so any valid offer replaces them.</summary>
        private static Version InstalledVersion(string folder)
        {
            try
            {
                return Definitions.Load(folder).Version;
            }
            catch (Exception)
            {
                return new Version(0, 0, 0, 0);
            }
        }
    }
}
