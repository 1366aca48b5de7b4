// Stand-in for the app's updater program (A+ SIMS App Updater.exe), not the real one: /set keeps a
// setting in A+ SIMS App Updater.ini beside it, /justcheck compares the newest version on the .ini's
// version list with the app's, and /silentcritical installs nothing and only writes to its log.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace Updater
{
    public static class Program
    {
        #region Fields

        /// <summary>
        /// The exit code of /justcheck when the app is up to date; 0 says a newer version exists and
        /// any other code that the version list could not be read (App.CheckForUpdates).
        /// </summary>
        private const int UpToDate = -536870895;

        private const int Failed = 1;

        private static readonly string Folder = AppContext.BaseDirectory;

        private static readonly string IniPath = Path.Combine(Folder, "A+ SIMS App Updater.ini");

        #endregion

        public static int Main(string[] args)
        {
            switch (args.FirstOrDefault()?.ToLowerInvariant())
            {
                case "/set" when args.Length >= 3:
                    Set(args[1], args[2]);
                    return 0;
                case "/justcheck":
                    return JustCheck();
                case "/silentcritical":
                    Log($"{string.Join(" ", args)}: nothing to install");
                    return 0;
                default:
                    return Failed;
            }
        }

        #region Commands

        /// <summary>
        /// Stores name=value in the .ini, in place of the name's line or as a new one.
        /// </summary>
        private static void Set(string name, string value)
        {
            var lines = File.ReadAllLines(IniPath).Where(l => !IsSetting(l, name)).Append($"{name}={value}");
            File.WriteAllLines(IniPath, lines.ToArray());
        }

        /// <summary>
        /// 0 when the version list (the .ini's versionlist, the server's sims_app_changelogs reply)
        /// holds a version newer than the app's, UpToDate when not, Failed when it cannot be read.
        /// </summary>
        private static int JustCheck()
        {
            try
            {
                var address = File.ReadAllLines(IniPath).Last(l => IsSetting(l, "versionlist"))["versionlist=".Length..];
                using var client = new HttpClient();
                var reply = JsonNode.Parse(client.GetStringAsync(address).Result);
                var newest = reply["sims_app_changelogs"].AsArray().Select(v => new Version((string)v["app_version"])).Max();

                return newest == null ? Failed : newest > AppVersion() ? 0 : UpToDate;
            }
            catch (Exception)
            {
                return Failed;
            }
        }

        #endregion

        #region Helpers

        private static bool IsSetting(string line, string name) =>
            line.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The file version of the app beside this program: its exe's, or its dll's where the exe
        /// (an app host built off Windows) carries none.
        /// </summary>
        private static Version AppVersion()
        {
            var version = FileVersionInfo.GetVersionInfo(Path.Combine(Folder, "A+ SIMS Application.exe")).FileVersion;
            if (string.IsNullOrEmpty(version))
                version = FileVersionInfo.GetVersionInfo(Path.Combine(Folder, "A+ SIMS Application.dll")).FileVersion;

            return new Version(version);
        }

        /// <summary>
        /// Adds a line to Updater\updater.log, the file that LogProcess.Upload sends.
        /// </summary>
        private static void Log(string message)
        {
            var path = Path.Combine(Folder, "Updater", "updater.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }

        #endregion
    }
}
