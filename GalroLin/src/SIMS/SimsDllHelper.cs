/*
 * Locates the SIMS .NET program folder and database connection settings from INI files, reads the
 * installed version, and hooks assembly resolution so referenced DLLs load from that folder.
 * LoadSimsDlls drives the sequence. GetSimsDotNetDirectory reads SIMS.INI in the Windows folder
 * and also stores the settings folder. GetSimsDbConnection then reads CONNECT.INI there, following
 * Redirect entries. CurrentDomain_OnAssemblyResolve is registered only when a program folder is
 * known, and all results live in public static fields shared across the process until
 * UnloadSimsDlls clears them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using IniParser;
using IniParser.Model;

using Common;
using Common.Extensions;
using static Common.Shared.SharedEnums;

namespace GalroLin.Sims
{
    public class SimsDllHelper
    {
        #region 1. Properties
        /// <summary>
        /// Set only at the end of LoadSimsDlls once the resolve handler is attached. It is cleared
        /// by UnloadSimsDlls or by an exception inside CurrentDomain_OnAssemblyResolve.
        /// </summary>
        public static bool IsSimsDllLoaded;
        public static string SimsDotNetDirectory;
        /// <summary>
        /// Starts as the SIMSDotNetDirectory value from SIMS.INI and is overwritten by each
        /// Redirect value found in CONNECT.INI, so after loading it names the last settings folder
        /// read.
        /// </summary>
        public static string SimsSettingsDirectory;
        public static string SimsServerName;
        public static string SimsDatabaseName;
        /// <summary>
        /// True only when the ConnectionType key equals Trusted or TrustedAuto after both sides
        /// pass through ToLowerTrim.
        /// </summary>
        public static bool IsTrusted;
        public static bool IsOldSimsVersion;
        public static Version SimsVersion;
        #endregion

        #region 2. Variables
        private const string SIMS_INI_FILE = "SIMS.INI";
        private const string SIMS_CONNECT_INI_FILE = "CONNECT.INI";
        private const string SIMS_SECTION_SETUP = "Setup";
        private const string SIMS_SECTION_SIMS_CONNECTION = "SIMSConnection";
        private const string SIMS_KEY_SIMS_DOT_NET_DIRECTORY = "SIMSDotNetDirectory";
        private const string SIMS_KEY_REDIRECT = "Redirect";
        private const string SIMS_KEY_CONNECTION_TYPE = "ConnectionType";
        private const string SIMS_KEY_SERVER_NAME = "ServerName";
        private const string SIMS_KEY_DATABASE_NAME = "DatabaseName";
        /// <summary>
        /// Counts Redirect hops followed by GetSimsDbConnection. Starting from zero, the tenth hop
        /// stops recursion, so at most ten CONNECT.INI files are read.
        /// </summary>
        private static int _recursionDepth = 0;
        #endregion

        #region 3. Public methods

        public static void LoadSimsDlls(string simsDirectory)
        {
            // Repeat calls return here, so the resolve handler is attached at most once while
            // loaded.
            if (IsSimsDllLoaded)
            {
                return;
            }
            // Must run before the CONNECT.INI step, because GetSimsDotNetDirectory is what fills
            // SimsSettingsDirectory on a first load; without it the check below skips the
            // connection read.
            SimsDotNetDirectory = GetSimsDotNetDirectory();
            if (!SimsSettingsDirectory.IsNullOrWhiteSpace())
            {
                GetSimsDbConnection();
            }
            if (SimsDotNetDirectory.IsNullOrWhiteSpace())
            {
                // Fall back to the given directory in case it cannot be read from the Windows directory.
                SimsDotNetDirectory = simsDirectory;
            }
            try
            {
                // Runs after the fallback folder is applied. With no folder from either source,
                // Path.Combine gets an empty or null folder, the catch logs it, and the version
                // stays unset.
                var sims = FileVersionInfo.GetVersionInfo(Path.Combine(SimsDotNetDirectory, "Pulsar.exe"));
                SimsVersion = new Version(sims.FileMajorPart, sims.FileMinorPart, sims.FileBuildPart, sims.FilePrivatePart);
                Log.All($"SIMS.net version: {sims.FileVersion}");
                if (SimsVersion < new Version(7, 200, 0, 0))
                {
                    IsOldSimsVersion = true;
                    Log.Event("SIMS.net version is out-dated");
                }
            }
            catch (Exception ex)
            {
                Log.All("Cannot get SIMS.net version", ex);
            }
            // Without a folder the handler is not attached and IsSimsDllLoaded stays false, so a
            // later call reads the INI files again.
            if (SimsDotNetDirectory.IsNullOrWhiteSpace())
            {
                return;
            }
            // From here the runtime calls CurrentDomain_OnAssemblyResolve whenever it cannot
            // locate an assembly by itself.
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_OnAssemblyResolve;
            IsSimsDllLoaded = true;
        }

        /// <summary>
        /// Resets every public field to empty, false or null, so the next LoadSimsDlls passes its
        /// early check and reads the INI files again.
        /// </summary>
        public static void UnloadSimsDlls()
        {
            IsSimsDllLoaded = false;
            SimsDotNetDirectory = string.Empty;
            SimsSettingsDirectory = string.Empty;
            SimsServerName = string.Empty;
            SimsDatabaseName = string.Empty;
            IsTrusted = false;
            IsOldSimsVersion = false;
            SimsVersion = null;
        }
        #endregion

        #region 4. Private methods

        /// <summary>
        /// Reads server, database and connection type from CONNECT.INI in SimsSettingsDirectory.
        /// Section and key names are matched after ToLowerTrim on both sides, and the first match
        /// wins. A missing file, section or key is logged and ends the read with the fields left as
        /// they were. Exceptions are logged, not rethrown.
        /// </summary>
        private static void GetSimsDbConnection()
        {
            try
            {
                var connectIni = Path.Combine(SimsSettingsDirectory, SIMS_CONNECT_INI_FILE);
                Log.All($"{SIMS_CONNECT_INI_FILE} location: {connectIni}");
                if (!File.Exists(connectIni))
                {
                    Log.All($"Cannot find connect.ini in '{connectIni}' directory");
                    return;
                }
                // Duplicate keys are accepted, so such a file still parses instead of throwing.
                var parser = new FileIniDataParser { Parser = { Configuration = { AllowDuplicateKeys = true } } };
                var data = parser.ReadFile(connectIni);
                if (data.Sections is null || data.Sections.IsEmpty())
                {
                    Log.Event($"There is no sections in the {SIMS_CONNECT_INI_FILE} file", LogLevel.Error);
                    return;
                }
                var connectSection = data.Sections.FirstOrDefault(s => s.SectionName.ToLowerTrim() == SIMS_SECTION_SIMS_CONNECTION.ToLowerTrim());
                if (connectSection is null)
                {
                    Log.Event($"There is no section {SIMS_SECTION_SIMS_CONNECTION} in the {SIMS_CONNECT_INI_FILE} file", LogLevel.Error);
                    return;
                }
                if (connectSection.Keys.IsEmpty())
                {
                    Log.Event($"There is no data in section {SIMS_SECTION_SIMS_CONNECTION} in the {SIMS_CONNECT_INI_FILE} file", LogLevel.Error);
                    return;
                }
                var redirect = connectSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_REDIRECT.ToLowerTrim());
                if (redirect != null)
                {
                    // A Redirect key points at another settings folder. The field is overwritten
                    // and this method runs again on the CONNECT.INI found there, ignoring the
                    // other keys in this section.
                    SimsSettingsDirectory = redirect.Value;
                    Log.Event("Redirecting SIMSDirectory");
                    Log.All($"SIMSDirectory location: {SimsSettingsDirectory}");
                    _recursionDepth++;
                    if (_recursionDepth < 10)
                    {
                        GetSimsDbConnection();
                    }
                    return;
                }
                var serverNameKey = connectSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_SERVER_NAME.ToLowerTrim());
                var databaseNameKey = connectSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_DATABASE_NAME.ToLowerTrim());
                // A missing or blank server or database value only logs a warning. The method
                // continues, so a file holding just one of them still sets that one.
                if (serverNameKey is null || serverNameKey.Value.IsNullOrWhiteSpace())
                {
                    Log.Event($"Cannot find key {SIMS_KEY_SERVER_NAME} in the {SIMS_CONNECT_INI_FILE} file", LogLevel.Warning);
                }
                else
                {
                    SimsServerName = serverNameKey.Value;
                    Log.All($"{SIMS_KEY_SERVER_NAME}: {SimsServerName}");
                }
                if (databaseNameKey is null || databaseNameKey.Value.IsNullOrWhiteSpace())
                {
                    Log.Event($"Cannot find key {SIMS_KEY_DATABASE_NAME} in the {SIMS_CONNECT_INI_FILE} file", LogLevel.Warning);
                }
                else
                {
                    SimsDatabaseName = databaseNameKey.Value;
                    Log.All($"{SIMS_KEY_DATABASE_NAME}: {SimsDatabaseName}");
                }
                // Reset before the lookup, so a file without ConnectionType, or with any other
                // value, leaves IsTrusted false.
                IsTrusted = false;
                var connectTypeKey = connectSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_CONNECTION_TYPE.ToLowerTrim());
                if (connectTypeKey is null || connectTypeKey.Value.IsNullOrWhiteSpace())
                {
                    return;
                }
                if (connectTypeKey.Value.ToLowerTrim() == "Trusted".ToLowerTrim() || connectTypeKey.Value.ToLowerTrim() == "TrustedAuto".ToLowerTrim())
                {
                    IsTrusted = true;
                }
            }
            catch (Exception ex)
            {
                Log.All("Cannot read SIMS database connection information", ex);
            }
        }

        /// <summary>
        /// Probes for the file in the entry assembly's folder, then SimsDotNetDirectory, then the
        /// current directory, and returns the first path that exists or an empty string. A file
        /// beside the entry assembly therefore takes precedence over the copy in the program
        /// folder.
        /// </summary>
        private static string GetAssemblyPath(string assemblyFileName)
        {
            // With no entry assembly, the null location becomes an empty folder, so the bare file
            // name is probed relative to the current directory.
            var devconsoledir = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
            var devconsolePath = Path.Combine(devconsoledir, assemblyFileName);
            if (File.Exists(devconsolePath))
            {
                return devconsolePath;
            }

            var simsNetPath = Path.Combine(SimsDotNetDirectory, assemblyFileName);
            if (File.Exists(simsNetPath))
            {
                return simsNetPath;
            }
            var executingPath = Path.Combine(Environment.CurrentDirectory, assemblyFileName);
            return File.Exists(executingPath) ? executingPath : string.Empty;
        }

        /// <summary>
        /// Reads the Setup section of SIMS.INI in the Windows folder and returns its
        /// SIMSDotNetDirectory value, also storing it in SimsSettingsDirectory. A missing file,
        /// section or key, or any exception, is logged and returns an empty string, which
        /// LoadSimsDlls treats as not found.
        /// </summary>
        private static string GetSimsDotNetDirectory()
        {
            try
            {
                var simsIni = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), SIMS_INI_FILE);
                if (!File.Exists(simsIni))
                {
                    Log.All($"Cannot find SIMS.INI in '{simsIni}' directory");
                    return string.Empty;
                }
                Log.All($"{SIMS_INI_FILE} location: {simsIni}");
                // Unlike CONNECT.INI, duplicate sections are tolerated here too. The section and
                // key are then fetched through the parser's own lookups rather than by ToLowerTrim
                // matching.
                var parser = new FileIniDataParser { Parser = { Configuration = { AllowDuplicateKeys = true, AllowDuplicateSections = true } } };
                var data = parser.ReadFile(simsIni);
                if (data.Sections.IsEmpty())
                {
                    Log.Event($"There is no sections in the {SIMS_INI_FILE} file", LogLevel.Error);
                    return string.Empty;
                }
                if (data.Sections.ContainsSection(SIMS_SECTION_SETUP) is false)
                {
                    Log.Event($"Cannot find section {SIMS_SECTION_SETUP} in the {SIMS_INI_FILE} file", LogLevel.Error);
                    return string.Empty;
                }
                var setupSection = data.Sections.GetSectionData(SIMS_SECTION_SETUP);
                if (setupSection.Keys.ContainsKey(SIMS_KEY_SIMS_DOT_NET_DIRECTORY) is false)
                {
                    Log.Event($"Cannot find key {SIMS_KEY_SIMS_DOT_NET_DIRECTORY} in the {SIMS_INI_FILE} file", LogLevel.Error);
                    return string.Empty;
                }
                SimsSettingsDirectory = setupSection.Keys[SIMS_KEY_SIMS_DOT_NET_DIRECTORY]; // Save for next used (connect.ini)
                var directory = setupSection.Keys[SIMS_KEY_SIMS_DOT_NET_DIRECTORY];
                Log.All($"{SIMS_KEY_SIMS_DOT_NET_DIRECTORY} location: {directory}");
                return directory;
            }
            catch (Exception ex)
            {
                Log.All("Cannot get SIMS.net directory", ex);
                return string.Empty;
            }
        }

        private static Assembly CurrentDomain_OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly assembly = null;
            string assemblyPath = string.Empty;
            try
            {
                // A name without a comma makes IndexOf return -1 and Substring throw. The catch
                // then logs the error, clears IsSimsDllLoaded and returns null.
                var assemblyName = args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal));
                var referencesAssembly = Assembly.GetExecutingAssembly().GetReferencedAssemblies().Any(a => a.FullName.Substring(0, a.FullName.IndexOf(",", StringComparison.Ordinal)) == assemblyName);
                if (referencesAssembly)
                {
                    assemblyPath = GetAssemblyPath(assemblyName + ".dll");
                }
                if (assemblyPath.IsNullOrEmpty() is false)
                {
                    assembly = Assembly.LoadFrom(assemblyPath);
                    return assembly;
                }
                // Reached when the name is not among this assembly's references or the first probe
                // found nothing. An empty result leaves the returned assembly null.
                var singleAssemblyPath = GetAssemblyPath(assemblyName + ".dll");
                if (singleAssemblyPath.IsNotNullOrEmpty())
                {
                    assembly = Assembly.LoadFrom(singleAssemblyPath);
                }
            }
            catch (Exception ex)
            {
                Log.All($"Cannot resolve assembly '{args.Name}'", ex);
                IsSimsDllLoaded = false;
            }
            return assembly;
        }
        #endregion
    }
}
