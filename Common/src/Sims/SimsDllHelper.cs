/*
 * Locates a SIMS.net installation, reads its database connection settings, and then hooks assembly
 * resolution so that referenced assemblies can be loaded from that installation. LoadSimsDlls
 * drives the sequence. GetSimsDotNetDirectory reads SIMS.INI from the Windows folder and also
 * fills SimsSettingsDirectory, which GetSimsDbConnection then uses to read CONNECT.INI, following
 * any Redirect keys. The results are kept in public static fields shared by the whole process.
 * Once the handler is registered, every assembly load the runtime cannot satisfy passes through
 * CurrentDomain_OnAssemblyResolve, which probes the entry assembly folder, the SIMS directory and
 * the working directory in turn.
 */
using Common.Extensions;
using IniParser;
using IniParser.Model;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common.Sims
{
    public class SimsDllHelper
    {
        /// <summary>
        /// Becomes true once the resolve handler is registered, so later LoadSimsDlls calls return
        /// at once; a resolve attempt that throws sets it back to false.
        /// </summary>
        public static bool IsSimsDllLoaded;
        /// <summary>
        /// Folder the resolve handler probes; it comes from SIMS.INI, or from the caller's argument
        /// when SIMS.INI yields nothing.
        /// </summary>
        public static string SimsDotNetDirectory;
        /// <summary>
        /// Folder expected to hold CONNECT.INI; it starts as the SIMS.INI value and is overwritten
        /// by each Redirect value that is followed.
        /// </summary>
        public static string SimsSettingsDirectory;
        public static string SimsServerName;
        public static string SimsDatabaseName;
        /// <summary>
        /// True only when ConnectionType reads Trusted or TrustedAuto.
        /// </summary>
        public static bool IsTrusted;
        public static bool IsOldSimsVersion;
        public static Version SimsVersion;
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
        /// Counts Redirect keys followed across all calls; once it reaches 10 the next redirect is
        /// stored but not read, which ends a chain of files that point at each other.
        /// </summary>
        private static int _recursionDepth;

        public static void LoadSimsDlls(string simsDirectory)
        {
            // Guards against adding the AssemblyResolve handler a second time.
            if (IsSimsDllLoaded)
            {
                return;
            }
            // Must run first: besides returning the directory, it sets SimsSettingsDirectory,
            // which the connection lookup below depends on.
            SimsDotNetDirectory = GetSimsDotNetDirectory();
            if (!SimsSettingsDirectory.IsNullOrWhiteSpace())
            {
                GetSimsDbConnection();
            }
            // The caller's directory is used only when SIMS.INI gives nothing.
            if (SimsDotNetDirectory.IsNullOrWhiteSpace())
            {
                SimsDotNetDirectory = simsDirectory;
            }
            try
            {
                var r = FileVersionInfo.GetVersionInfo(Path.Combine(SimsDotNetDirectory, "Pulsar.exe"));
                SimsVersion = new Version(r.FileMajorPart, r.FileMinorPart, r.FileBuildPart, r.FilePrivatePart);
                Log.All($"SIMS.net version: {r.FileVersion}");
                if (SimsVersion < new Version(7, 200, 0, 0))
                {
                    IsOldSimsVersion = true;
                    Log.Event("SIMS.net version is out-dated");
                }
            }
            catch (Exception ex)
            {
                Log.All("Cannot get SIMS.net version", ex, Shared.SharedEnums.LogLevel.Error);
            }
            // With no directory the handler is not registered and IsSimsDllLoaded stays false, so
            // a later call can try again.
            if (SimsDotNetDirectory.IsNullOrWhiteSpace())
            {
                return;
            }
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_OnAssemblyResolve;
            IsSimsDllLoaded = true;
        }

        private static void GetSimsDbConnection()
        {
            try
            {
                var connectIniFile = Path.Combine(SimsSettingsDirectory, SIMS_CONNECT_INI_FILE);
                Log.All($"CONNECT.INI location: {connectIniFile}");
                if (!File.Exists(connectIniFile))
                {
                    Log.All($"Cannot find connect.ini in '{connectIniFile}' directory");
                    return;
                }
                var parser = new FileIniDataParser();
                parser.Parser.Configuration.AllowDuplicateKeys = true;
                var iniData = parser.ReadFile(connectIniFile);
                // A file with no sections, no SIMSConnection section or an empty section leaves
                // the server and database fields unchanged.
                if (iniData.Sections == null || iniData.Sections.IsEmpty())
                {
                    Log.Event("There is no sections in the CONNECT.INI file", Shared.SharedEnums.LogLevel.Error);
                    return;
                }
                // Section and key names are matched after ToLowerTrim on both sides, not by the
                // parser's own lookup.
                var simsSection = iniData.Sections.FirstOrDefault(s => s.SectionName.ToLowerTrim() == SIMS_SECTION_SIMS_CONNECTION.ToLowerTrim());
                if (simsSection == null)
                {
                    Log.Event("There is no section SIMSConnection in the CONNECT.INI file", Shared.SharedEnums.LogLevel.Error);
                    return;
                }
                if (simsSection.Keys.IsEmpty())
                {
                    Log.Event("There is no data in section SIMSConnection in the CONNECT.INI file", Shared.SharedEnums.LogLevel.Error);
                    return;
                }
                // A Redirect key takes priority: the remaining keys of this file are ignored, and
                // the method runs again on CONNECT.INI inside the folder the key names.
                var redirectKey = simsSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_REDIRECT.ToLowerTrim());
                if (redirectKey != null)
                {
                    SimsSettingsDirectory = redirectKey.Value;
                    Log.Event("Redirecting SIMSDirectory");
                    Log.All($"SIMSDirectory location: {SimsSettingsDirectory}");
                    _recursionDepth++;
                    if (_recursionDepth >= 10)
                    {
                        return;
                    }
                    GetSimsDbConnection();
                    return;
                }
                // Missing or blank ServerName or DatabaseName only logs a warning and keeps any
                // earlier value of that field.
                var serverNameKey = simsSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_SERVER_NAME.ToLowerTrim());
                var databaseNameKey = simsSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_DATABASE_NAME.ToLowerTrim());
                if (serverNameKey == null || serverNameKey.Value.IsNullOrWhiteSpace())
                {
                    Log.Event("Cannot find key ServerName in the CONNECT.INI file", Shared.SharedEnums.LogLevel.Warning);
                }
                else
                {
                    SimsServerName = serverNameKey.Value;
                    Log.All($"ServerName: {SimsServerName}");
                }
                if (databaseNameKey == null || databaseNameKey.Value.IsNullOrWhiteSpace())
                {
                    Log.Event("Cannot find key DatabaseName in the CONNECT.INI file", Shared.SharedEnums.LogLevel.Warning);
                }
                else
                {
                    SimsDatabaseName = databaseNameKey.Value;
                    Log.All($"DatabaseName: {SimsDatabaseName}");
                }
                // Reset before reading, so a missing or blank ConnectionType leaves the connection
                // marked not trusted.
                IsTrusted = false;
                var trustedKey = simsSection.Keys.FirstOrDefault(k => k.KeyName.ToLowerTrim() == SIMS_KEY_CONNECTION_TYPE.ToLowerTrim());
                if (trustedKey == null || trustedKey.Value.IsNullOrWhiteSpace())
                {
                    return;
                }
                if (trustedKey.Value.ToLowerTrim() == "Trusted".ToLowerTrim() || trustedKey.Value.ToLowerTrim() == "TrustedAuto".ToLowerTrim())
                {
                    IsTrusted = true;
                }
            }
            catch (Exception ex)
            {
                Log.All("Cannot read SIMS database connection information", ex, Shared.SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Probes the entry assembly's folder, then SimsDotNetDirectory, then the current
        /// directory, and returns the first existing path or an empty string. With no entry
        /// assembly the first probe becomes a bare file name.
        /// </summary>
        private static string GetAssemblyPath(string assemblyFileName)
        {
            var assemblyFile = Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? string.Empty;
            assemblyFile = Path.Combine(assemblyFile, assemblyFileName);
            if (File.Exists(assemblyFile))
            {
                return assemblyFile;
            }
            assemblyFile = Path.Combine(SimsDotNetDirectory, assemblyFileName);
            if (File.Exists(assemblyFile))
            {
                return assemblyFile;
            }
            assemblyFile = Path.Combine(Environment.CurrentDirectory, assemblyFileName);
            return File.Exists(assemblyFile) ? assemblyFile : string.Empty;
        }

        /// <summary>
        /// Returns the Setup/SIMSDotNetDirectory value from SIMS.INI in the Windows folder, or an
        /// empty string when the file, section or key is missing or reading throws.
        /// </summary>
        private static string GetSimsDotNetDirectory()
        {
            try
            {
                var simsIniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), SIMS_INI_FILE);
                if (!File.Exists(simsIniFile))
                {
                    Log.All($"Cannot find SIMS.INI in '{simsIniFile}' directory");
                    return string.Empty;
                }
                Log.All($"SIMS.INI location: {simsIniFile}");
                var parser = new FileIniDataParser();
                parser.Parser.Configuration.AllowDuplicateKeys = true;
                // Duplicate keys and sections are accepted so a repeated entry does not make the
                // whole read fail.
                parser.Parser.Configuration.AllowDuplicateSections = true;
                var iniData = parser.ReadFile(simsIniFile);
                if (iniData.Sections.IsEmpty())
                {
                    Log.Event("There is no sections in the SIMS.INI file", Shared.SharedEnums.LogLevel.Error);
                    return string.Empty;
                }
                if (!iniData.Sections.ContainsSection(SIMS_SECTION_SETUP))
                {
                    Log.Event("Cannot find section Setup in the SIMS.INI file", Shared.SharedEnums.LogLevel.Error);
                    return string.Empty;
                }
                var setupSection = iniData.Sections.GetSectionData(SIMS_SECTION_SETUP);
                if (!setupSection.Keys.ContainsKey(SIMS_KEY_SIMS_DOT_NET_DIRECTORY))
                {
                    Log.Event("Cannot find key SIMSDotNetDirectory in the SIMS.INI file", Shared.SharedEnums.LogLevel.Error);
                    return string.Empty;
                }
                // The same value serves both as the CONNECT.INI folder and as the returned program
                // folder.
                SimsSettingsDirectory = setupSection.Keys[SIMS_KEY_SIMS_DOT_NET_DIRECTORY];
                var simsDotNetDirectory = setupSection.Keys[SIMS_KEY_SIMS_DOT_NET_DIRECTORY];
                Log.All($"SIMSDotNetDirectory location: {simsDotNetDirectory}");
                return simsDotNetDirectory;
            }
            catch (Exception ex)
            {
                Log.All("Cannot get SIMS.net directory", ex, Shared.SharedEnums.LogLevel.Error);
                return string.Empty;
            }
        }

        /// <summary>
        /// Registered on the current AppDomain, so it runs for every assembly the runtime cannot
        /// find, not only SIMS ones. Returning null lets the runtime report its usual load failure.
        /// </summary>
        private static Assembly CurrentDomain_OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Assembly myAssembly = null;
            var assemblyFile = string.Empty;
            try
            {
                // Keeps the simple name before the first comma. A name with no comma makes
                // Substring throw, and that is handled by the catch below.
                var assemblyName = args.Name.Substring(0, args.Name.IndexOf(",", StringComparison.Ordinal));
                // A name that this assembly references is looked up first; any other name reaches
                // the same GetAssemblyPath lookup below.
                if (Assembly.GetExecutingAssembly().GetReferencedAssemblies().Any(a => a.FullName.Substring(0, a.FullName.IndexOf(",", StringComparison.Ordinal)) == assemblyName))
                {
                    assemblyFile = GetAssemblyPath($"{assemblyName}.dll");
                }
                if (!assemblyFile.IsNullOrEmpty())
                {
                    myAssembly = Assembly.LoadFrom(assemblyFile);
                    return myAssembly;
                }
                var fileName = GetAssemblyPath($"{assemblyName}.dll");
                if (fileName.IsNotNullOrEmpty())
                {
                    myAssembly = Assembly.LoadFrom(fileName);
                }
            }
            catch (Exception ex)
            {
                Log.All($"Cannot resolve assembly '{args.Name}'", ex, Shared.SharedEnums.LogLevel.Error);
                // A failed resolve clears the loaded flag, which lets a later LoadSimsDlls call
                // register the handler again.
                IsSimsDllLoaded = false;
            }
            return myAssembly;
        }
    }
}
