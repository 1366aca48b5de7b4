/*
 * Loads, migrates and holds the application's settings as one shared object built on first access
 * to Instance. Initialize copies an older settings file into the roaming Data folder if needed,
 * makes sure the file exists, then parses it. Data in the old layout becomes one new active
 * school, anything else is read in the current layout, and empty or unreadable data falls back to
 * defaults. Every result goes through UpdateSettings, which copies the values onto the shared
 * object and keeps only complete school entries; the object is then passed to FileExtensions.Save.
 * The nested classes give the shapes of schools, database connections, credentials and the proxy.
 */
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace Common.Settings
{
    public sealed class SimsAppSettings : BaseModel
    {
        /// <summary>
        /// The private fields carry the JSON names and the public properties carry JsonIgnore, so
        /// reading and writing the file goes through the fields and never through the setters; no
        /// change notification is raised during deserialization.
        /// </summary>
        [JsonProperty("disable_auto_update")] private bool _disableAutoUpdate;
        [JsonProperty("sims_directory")] private string _simsDirectory;
        [JsonProperty("school_settings")] private ObservableCollection<SchoolSetting> _schoolSettings;
        [JsonProperty("proxy")] private ProxySetting _proxy;
        [JsonProperty("host_addresses")] private Dictionary<string, string> _hostAddresses;
        /// <summary>
        /// Static text of the last load or save failure seen by Initialize or
        /// MoveAppSettingFileToRoaming.
        /// </summary>
        private static string _errorMessage = null;
        /// <summary>
        /// The one object handed out by Instance; null until the first read.
        /// </summary>
        private static SimsAppSettings _instance = null;

        /// <summary>
        /// The first read creates the object and stores it in _instance before Initialize runs, so
        /// _instance is already non-null inside Initialize, and later reads return the same object
        /// without reading the file again.
        /// </summary>
        public static SimsAppSettings Instance
        {
            get
            {
                if (_instance != null) return _instance;
                _instance = new SimsAppSettings();
                _instance.Initialize();

                return _instance;
            }
        }

        /// <summary>
        /// Written to the file only when true, through ShouldSerializeIsStaging below.
        /// </summary>
        [JsonProperty("is_staging")]
        public bool IsStaging { get; set; }

        [JsonIgnore]
        public bool DisableAutoUpdate
        {
            get => _disableAutoUpdate;
            set { _disableAutoUpdate = value; OnPropertyChanged(nameof(DisableAutoUpdate)); }
        }

        [JsonIgnore]
        public string SimsDirectory
        {
            get => _simsDirectory;
            set { _simsDirectory = value; OnPropertyChanged(nameof(SimsDirectory)); }
        }

        /// <summary>
        /// UpdateSettings replaces this collection with a new one rather than clearing it, so
        /// anything holding the old collection must read the property again after a load; the
        /// setter's notification marks that change.
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<SchoolSetting> SchoolSettings
        {
            get => _schoolSettings;
            set { _schoolSettings = value; OnPropertyChanged(nameof(SchoolSettings)); }
        }

        [JsonIgnore]
        public ProxySetting Proxy
        {
            get => _proxy;
            set { _proxy = value; OnPropertyChanged(nameof(Proxy)); }
        }

        /// <summary>
        /// Host names of the fixed outside hosts (the API host, the storage host) and the address
        /// on this machine that their requests go to instead, for example "files.example" to
        /// "http://127.0.0.1:5080/". A host left out, or no map, is called as it is.
        /// </summary>
        [JsonIgnore]
        public Dictionary<string, string> HostAddresses
        {
            get => _hostAddresses;
            set { _hostAddresses = value; OnPropertyChanged(nameof(HostAddresses)); }
        }

        /// <summary>
        /// Json.NET calls a method named ShouldSerialize plus a property name before writing that
        /// property. Here a false IsStaging is left out, so the file gains is_staging only when it
        /// is true, and on reading an absent member leaves the default false.
        /// </summary>
        public bool ShouldSerializeIsStaging() => IsStaging == true;

        private void Initialize()
        {
            bool isSucceeded = true;

            // The settings file lives in the roaming Data folder; the same file name in the local
            // Data folder is the older location, used only by the copy step.
            string roamingFolderDataPath = WindowHelpers.GetAppDataRoamingPath("Data");
            string localFolderDataPath = WindowHelpers.GetAppDataLocalPath("Data");

            string oldSettingsFile = Path.Combine(localFolderDataPath, "appsettings.json");
            string settingsFile = Path.Combine(roamingFolderDataPath, "appsettings.json");

            try
            {
                // The copy must come before the existence check: the copy only runs when the
                // roaming file is missing, so creating the empty file first would stop the old
                // file from ever being copied.
                MoveAppSettingFileToRoaming(oldSettingsFile, settingsFile);

                if (File.Exists(settingsFile) == false)
                {
                    // Disposing the stream at once releases the handle, so the StreamReader below
                    // can open the new empty file; that empty content then counts as invalid and
                    // defaults are applied.
                    FileStream fileStream = File.Create(settingsFile);
                    fileStream.Flush();
                    fileStream.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A failure to create the file applies defaults and clears isSucceeded, so reading
                // and saving are skipped for this run.
                _errorMessage = "Cannot create app settings file. Please close all running instances and try again!";
                Log.Event(_errorMessage, ex);
                SimsAppSettings settings = CreateDefaultSettings();
                UpdateSettings(settings);
                isSucceeded = false;
            }

            if (isSucceeded)
            {
                bool isValidSettings = true;
                using (StreamReader reader = new StreamReader(settingsFile))
                {
                    string settings = reader.ReadToEnd();

                    // Blank content, such as the file just created above, is not parsed and leads
                    // to defaults below.
                    if (settings.IsNullOrWhiteSpace() == true)
                    {
                        isValidSettings = false;
                    }
                    else
                    {
                        try
                        {
                            // NullValueHandling.Ignore leaves fields at their defaults where the
                            // JSON has null. MissingMemberHandling.Ignore lets one text be read as
                            // either layout, because members of the other layout are skipped
                            // instead of raising an error.
                            JsonSerializerSettings serializerSettings = new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                MissingMemberHandling = MissingMemberHandling.Ignore
                            };

                            SimsAppSettings settingsObject;
                            // The text is always parsed in the old layout first and treated as old
                            // data only when it carries one of the old connection objects; a file
                            // in the current layout parses here with both connections null and
                            // goes to the else branch.
                            OldSimsAppSettings oldSettingsObject = JsonConvert.DeserializeObject<OldSimsAppSettings>(settings, serializerSettings);
                            if (oldSettingsObject?.ApConnection != null || oldSettingsObject?.SimsConnection != null)
                            {
                                // Proxy, HostAddresses and IsStaging are not set on the migrated
                                // object, so they stay at their defaults of null, null and false.
                                settingsObject = new SimsAppSettings
                                {
                                    SchoolSettings = new ObservableCollection<SchoolSetting>(),
                                    DisableAutoUpdate = false,
                                    SimsDirectory = oldSettingsObject.SimsDirectory
                                };

                                // The migrated school gets a new Guid and is marked active. Its
                                // Name is taken from the old database name, so UpdateSettings does
                                // not skip it for a blank Name.
                                SchoolSetting school = new SchoolSetting
                                {
                                    Id = Guid.NewGuid().ToString(),
                                    Name = oldSettingsObject.SimsConnection?.Database,
                                    IsActive = true,
                                    HideImportClassesInstructionDialog = oldSettingsObject.HideClassConfirmation,
                                    HideReceiveParentalEmailsConfirmationDialog = oldSettingsObject.HideReceiveParentalEmailConfirmation,
                                    HideHasLoginEnableConfirmationDialog = oldSettingsObject.HideHasLoginEnableConfirmation,
                                    IsSkippedExportSurvey = oldSettingsObject.IsSkippedExportSurvey,
                                    IsSkippedStudentsMatchingSurvey = false,
                                    CanConnectToServers = true,
                                    HasEnoughPermissions = true
                                };

                                // Without the old API connection the school keeps a null Url, and
                                // UpdateSettings then drops it.
                                if (oldSettingsObject.ApConnection != null)
                                {
                                    school.Url = oldSettingsObject.ApConnection.ApiUrl;
                                    school.GalroLinCredential = new GalroLinSetting
                                    {
                                        Email = oldSettingsObject.ApConnection.Username,
                                        Password = oldSettingsObject.ApConnection.Password
                                    };
                                }

                                // IsTrusted is false here, so UpdateSettings keeps the school only
                                // if the old username and password are both non-blank. With no old
                                // SIMS connection, SimsConnection and Name stay null and the
                                // school is dropped, so a migrated school survives only when both
                                // old connections were present and complete.
                                if (oldSettingsObject.SimsConnection != null)
                                {
                                    school.SimsConnection = new SimsSetting
                                    {
                                        Server = oldSettingsObject.SimsConnection.Server,
                                        Database = oldSettingsObject.SimsConnection.Database,
                                        Username = oldSettingsObject.SimsConnection.Username,
                                        Password = oldSettingsObject.SimsConnection.Password,
                                        IsTrusted = false
                                    };
                                }

                                settingsObject.SchoolSettings.Add(school);
                            }
                            else
                            {
                                // Deserialize using new setting format 
                                settingsObject = JsonConvert.DeserializeObject<SimsAppSettings>(settings, serializerSettings);
                            }


                            // Json.NET returns null for text that is just the literal null, which
                            // is handled like a blank file.
                            if (settingsObject == null)
                            {
                                isValidSettings = false;
                            }
                            else
                            {
                                // The parsed object is a separate SimsAppSettings, not the shared
                                // one, so its values must be copied onto this instance.
                                UpdateSettings(settingsObject);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Malformed JSON or a type mismatch lands here and falls back to
                            // defaults, the same as blank content.
                            isValidSettings = false;
                            Log.Event($"Cannot load appsettings.json file. Path ({settingsFile})", ex);
                        }
                    }
                }

                if (isValidSettings == false)
                {
                    SimsAppSettings settings = CreateDefaultSettings();
                    UpdateSettings(settings);
                }

                // Save is given this object on every path that read the file, defaults included; a
                // false result marks the whole load as failed.
                if (FileExtensions.Save(this) == false)
                {
                    _errorMessage = "Cannot initialize app settings. Please close all running instances and try again!";
                    Log.Event(_errorMessage);
                    isSucceeded = false;
                }
            }

            // The final defaults are applied only when the load failed and no shared instance has
            // been stored yet; in every other case the error message is reset to empty.
            if (isSucceeded == false && _instance == null)
            {
                SimsAppSettings settings = CreateDefaultSettings();
                UpdateSettings(settings);
            }
            else
            {
                _errorMessage = string.Empty;
            }
        }

        /// <summary>
        /// Copies rather than moves, so the file in the local folder stays in place. A failure is
        /// logged and swallowed, and Initialize then goes on to create an empty roaming file.
        /// </summary>
        private void MoveAppSettingFileToRoaming(string oldFile, string newFile)
        {
            try
            {
                // Runs only when the roaming file is missing and the local one exists, so an
                // existing roaming file is never replaced by this step.
                if (!File.Exists(newFile) && File.Exists(oldFile))
                {
                    File.Copy(oldFile, newFile, true);
                }
            }
            catch (Exception ex)
            {
                _errorMessage = "Cannot copy old app settings file to new location. Please close all running instances and try again!";
                Log.Event(_errorMessage, ex);
            }
        }

        /// <summary>
        /// Copies every top-level value from settings onto this object and rebuilds SchoolSettings
        /// from the schools that pass the checks below, adding the same school objects rather than
        /// copies. A null SchoolSettings on the source is replaced with an empty collection on the
        /// source itself, so the loop then runs zero times.
        /// </summary>
        private void UpdateSettings(SimsAppSettings settings)
        {
            DisableAutoUpdate = settings.DisableAutoUpdate;
            SimsDirectory = settings.SimsDirectory;
            Proxy = settings.Proxy;
            HostAddresses = settings.HostAddresses;
            IsStaging = settings.IsStaging;
            SchoolSettings = new ObservableCollection<SchoolSetting>();
            if (settings.SchoolSettings == null) settings.SchoolSettings = new ObservableCollection<SchoolSetting>();
            foreach (SchoolSetting school in settings.SchoolSettings)
            {
                // A school is kept only when it has a SIMS connection and non-blank Name, Url, Id,
                // Server and Database; a school that fails any check is skipped without a log
                // entry.
                if (school?.SimsConnection == null) continue;
                if (school.Name.IsNullOrWhiteSpace() == true) continue;
                if (school.Url.IsNullOrWhiteSpace() == true) continue;
                if (school.Id.IsNullOrWhiteSpace() == true) continue;
                if (school.SimsConnection.Server.IsNullOrWhiteSpace() == true) continue;
                if (school.SimsConnection.Database.IsNullOrWhiteSpace() == true) continue;
                // An untrusted connection must have both Username and Password non-blank. A
                // trusted one has them blanked instead, so for example a trusted entry stored with
                // username "u1" is kept with an empty username and password.
                if (school.SimsConnection.IsTrusted == false)
                {
                    if (school.SimsConnection.Username.IsNullOrWhiteSpace() == true) continue;
                    if (school.SimsConnection.Password.IsNullOrWhiteSpace() == true) continue;
                }
                else
                {
                    school.SimsConnection.Username = string.Empty;
                    school.SimsConnection.Password = string.Empty;
                }

                SchoolSettings.Add(school);
            }
        }

        /// <summary>
        /// Builds a detached object with no schools, no proxy and a null SimsDirectory. It calls
        /// the constructor directly, not Instance, so Initialize does not run for it. HostAddresses
        /// is left unset and so stays null.
        /// </summary>
        private SimsAppSettings CreateDefaultSettings()
        {
            SimsAppSettings settings = new SimsAppSettings
            {
                DisableAutoUpdate = false,
                SimsDirectory = null,
                IsStaging = false,
                SchoolSettings = new ObservableCollection<SchoolSetting>(),
                Proxy = null
            };
            return settings;
        }

        /// <summary>
        /// One school entry; as in the outer class, JSON goes through the private fields.
        /// UpdateSettings keeps an entry only when Id, Name, Url and a complete SimsConnection are
        /// present.
        /// </summary>
        public class SchoolSetting : BaseModel
        {
            [JsonProperty("id")] private string _id;
            [JsonProperty("name")] private string _name;
            [JsonProperty("lea_number")] private string _leaNumber;
            [JsonProperty("establishment_number")] private string _establishmentNumber;
            [JsonProperty("url")] private string _url;
            [JsonProperty("unique_reference_number")] private string _uniqueReferenceNumber;
            [JsonProperty("local_authority")] private string _localAuthority;
            [JsonProperty("pupil_genders")] private string _pupilGenders;
            [JsonProperty("phone")] private string _phone;
            [JsonProperty("fax")] private string _fax;
            [JsonProperty("email")] private string _email;
            [JsonProperty("address")] private string _address;
            [JsonProperty("logo")] private string _logo;
            [JsonProperty("is_active")] private bool _isActive;
            /// <summary>
            /// Nullable, so an entry without these members reads as null, which stays distinct from
            /// an explicit false.
            /// </summary>
            [JsonProperty("can_connect_to_servers")] private bool? _canConnectToServers;
            [JsonProperty("has_enough_permissions")] private bool? _hasEnoughPermissions;
            [JsonProperty("hide_import_classes_instruction_dialog")] private bool _hideImportClassesInstructionDialog;
            [JsonProperty("hide_receive_parental_emails_confirmation_dialog")] private bool _hideReceiveParentalEmailsConfirmationDialog;
            [JsonProperty("hide_has_login_enable_confirmation_dialog")] private bool _hideHasLoginEnableConfirmationDialog;
            [JsonProperty("last_referral_time")] private DateTime? _lastReferralTime;
            [JsonProperty("is_skipped_export_survey")] private bool _isSkippedExportSurvey;
            [JsonProperty("is_skipped_students_matching_survey")] private bool _isSkippedStudentsMatchingSurvey;
            [JsonProperty("is_skipped_contacts_matching_survey")] private bool _isSkippedContactsMatchingSurvey;
            [JsonProperty("sims_connection")] private SimsSetting _simsConnection;
            [JsonProperty("galrolin_credential")] private GalroLinSetting _galroLinCredential;

            [JsonIgnore]
            public string Id
            {
                get => _id;
                set { _id = value; OnPropertyChanged(nameof(Id)); }
            }

            [JsonIgnore]
            public string Name
            {
                get => _name;
                set { _name = value; OnPropertyChanged(nameof(Name)); }
            }

            [JsonIgnore]
            public string LeaNumber
            {
                get => _leaNumber;
                set { _leaNumber = value; OnPropertyChanged(nameof(LeaNumber)); }
            }

            [JsonIgnore]
            public string EstablishmentNumber
            {
                get => _establishmentNumber;
                set { _establishmentNumber = value; OnPropertyChanged(nameof(EstablishmentNumber)); }
            }

            [JsonIgnore]
            public string Url
            {
                get => _url;
                set { _url = value; OnPropertyChanged(nameof(Url)); }
            }

            [JsonIgnore]
            public string UniqueReferenceNumber
            {
                get => _uniqueReferenceNumber;
                set { _uniqueReferenceNumber = value; OnPropertyChanged(nameof(UniqueReferenceNumber)); }
            }

            [JsonIgnore]
            public string LocalAuthority
            {
                get => _localAuthority;
                set { _localAuthority = value; OnPropertyChanged(nameof(LocalAuthority)); }
            }

            [JsonIgnore]
            public string PupilGenders
            {
                get => _pupilGenders;
                set { _pupilGenders = value; OnPropertyChanged(nameof(PupilGenders)); }
            }

            [JsonIgnore]
            public string Phone
            {
                get => _phone;
                set { _phone = value; OnPropertyChanged(nameof(Phone)); }
            }

            [JsonIgnore]
            public string Fax
            {
                get => _fax;
                set { _fax = value; OnPropertyChanged(nameof(Fax)); }
            }

            [JsonIgnore]
            public string Email
            {
                get => _email;
                set { _email = value; OnPropertyChanged(nameof(Email)); }
            }

            [JsonIgnore]
            public string Address
            {
                get => _address;
                set { _address = value; OnPropertyChanged(nameof(Address)); }
            }

            [JsonIgnore]
            public string Logo
            {
                get => _logo;
                set { _logo = value; OnPropertyChanged(nameof(Logo)); }
            }


            /// <summary>
            /// AppModeHelpers.GetAppMode reads only the first school in SchoolSettings whose
            /// IsActive is true.
            /// </summary>
            [JsonIgnore]
            public bool IsActive
            {
                get => _isActive;
                set { _isActive = value; OnPropertyChanged(nameof(IsActive)); }
            }

            [JsonIgnore]
            public bool? CanConnectToServers
            {
                get => _canConnectToServers;
                set { _canConnectToServers = value; OnPropertyChanged(nameof(CanConnectToServers)); }
            }

            [JsonIgnore]
            public bool? HasEnoughPermissions
            {
                get => _hasEnoughPermissions;
                set { _hasEnoughPermissions = value; OnPropertyChanged(nameof(HasEnoughPermissions)); }
            }

            [JsonIgnore]
            public bool HideImportClassesInstructionDialog
            {
                get => _hideImportClassesInstructionDialog;
                set { _hideImportClassesInstructionDialog = value; OnPropertyChanged(nameof(HideImportClassesInstructionDialog)); }
            }

            [JsonIgnore]
            public bool HideReceiveParentalEmailsConfirmationDialog
            {
                get => _hideReceiveParentalEmailsConfirmationDialog;
                set { _hideReceiveParentalEmailsConfirmationDialog = value; OnPropertyChanged(nameof(HideReceiveParentalEmailsConfirmationDialog)); }
            }

            [JsonIgnore]
            public bool HideHasLoginEnableConfirmationDialog
            {
                get => _hideHasLoginEnableConfirmationDialog;
                set { _hideHasLoginEnableConfirmationDialog = value; OnPropertyChanged(nameof(HideHasLoginEnableConfirmationDialog)); }
            }

            [JsonIgnore]
            public DateTime? LastReferralTime
            {
                get => _lastReferralTime;
                set { _lastReferralTime = value; OnPropertyChanged(nameof(LastReferralTime)); }
            }

            [JsonIgnore]
            public bool IsSkippedExportSurvey
            {
                get => _isSkippedExportSurvey;
                set { _isSkippedExportSurvey = value; OnPropertyChanged(nameof(IsSkippedExportSurvey)); }
            }

            [JsonIgnore]
            public bool IsSkippedStudentsMatchingSurvey
            {
                get => _isSkippedStudentsMatchingSurvey;
                set { _isSkippedStudentsMatchingSurvey = value; OnPropertyChanged(nameof(IsSkippedStudentsMatchingSurvey)); }
            }

            [JsonIgnore]
            public bool IsSkippedContactsMatchingSurvey
            {
                get => _isSkippedContactsMatchingSurvey;
                set { _isSkippedContactsMatchingSurvey = value; OnPropertyChanged(nameof(IsSkippedContactsMatchingSurvey)); }
            }

            [JsonIgnore]
            public SimsSetting SimsConnection
            {
                get => _simsConnection;
                set { _simsConnection = value; OnPropertyChanged(nameof(SimsConnection)); }
            }

            /// <summary>
            /// The Email of this credential is what GetAppMode compares with the staff and admin
            /// email lists.
            /// </summary>
            [JsonIgnore]
            public GalroLinSetting GalroLinCredential
            {
                get => _galroLinCredential;
                set { _galroLinCredential = value; OnPropertyChanged(nameof(GalroLinCredential)); }
            }
        }

        /// <summary>
        /// Database connection for a school. When IsTrusted is true, UpdateSettings clears Username
        /// and Password; when it is false, both are required.
        /// </summary>
        public class SimsSetting : BaseModel
        {
            [JsonProperty("server")] private string _server;
            [JsonProperty("database")] private string _database;
            [JsonProperty("username")] private string _username;
            [JsonProperty("password")] private string _password;
            [JsonProperty("is_trusted")] private bool _isTrusted;

            [JsonIgnore]
            public string Server
            {
                get => _server;
                set { _server = value; OnPropertyChanged(nameof(Server)); }
            }

            [JsonIgnore]
            public string Database
            {
                get => _database;
                set { _database = value; OnPropertyChanged(nameof(Database)); }
            }

            [JsonIgnore]
            public string Username
            {
                get => _username;
                set { _username = value; OnPropertyChanged(nameof(Username)); }
            }

            [JsonIgnore]
            public string Password
            {
                get => _password;
                set { _password = value; OnPropertyChanged(nameof(Password)); }
            }

            [JsonIgnore]
            public bool IsTrusted
            {
                get => _isTrusted;
                set { _isTrusted = value; OnPropertyChanged(nameof(IsTrusted)); }
            }
        }

        public class GalroLinSetting : BaseModel
        {
            [JsonProperty("email")] private string _email;
            [JsonProperty("password")] private string _password;

            [JsonIgnore]
            public string Email
            {
                get => _email;
                set { _email = value; OnPropertyChanged(nameof(Email)); }
            }

            [JsonIgnore]
            public string Password
            {
                get => _password;
                set { _password = value; OnPropertyChanged(nameof(Password)); }
            }
        }

        /// <summary>
        /// Proxy values kept as text exactly as stored in the file, the port included.
        /// UpdateSettings copies the object as it is, and defaults leave it null.
        /// </summary>
        public class ProxySetting : BaseModel
        {
            [JsonProperty("host")] private string _host;
            [JsonProperty("port")] private string _port;
            [JsonProperty("username")] private string _username;
            [JsonProperty("password")] private string _password;

            [JsonIgnore]
            public string Host
            {
                get => _host;
                set { _host = value; OnPropertyChanged(nameof(Host)); }
            }

            [JsonIgnore]
            public string Port
            {
                get => _port;
                set { _port = value; OnPropertyChanged(nameof(Port)); }
            }

            [JsonIgnore]
            public string Username
            {
                get => _username;
                set { _username = value; OnPropertyChanged(nameof(Username)); }
            }

            [JsonIgnore]
            public string Password
            {
                get => _password;
                set { _password = value; OnPropertyChanged(nameof(Password)); }
            }
        }
    }
}
