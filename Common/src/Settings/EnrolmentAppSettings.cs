/*
 * Loads the app's settings from "appsettings.json" in the roaming app-data "Data" folder into one
 * lazily built shared object, and falls back to built-in defaults when the file can't be created,
 * is empty or fails to parse. The Instance getter constructs the object and runs Initialize.
 * Initialize reads and deserializes the file into a second, temporary object, then copies its
 * values onto the shared one through UpdateSettings. It finally writes the result back with Save.
 * Each setting is stored twice: a private field carries the JSON key, and a public wrapper marked
 * JsonIgnore raises a change notification. The two nested setting types follow the same pattern.
 */
using System;
using System.IO;
using System.Reflection;
using Common.Extensions;
using Common.Helpers;
using Common.Models;
using Common.Shared;
using Newtonsoft.Json;

namespace Common.Settings
{
    public sealed class EnrolmentAppSettings : BaseModel
    {
        /// <summary>
        /// Json.NET reads and writes private members marked JsonProperty, so the JSON goes through
        /// these fields while the JsonIgnore wrappers keep each key from appearing twice.
        /// </summary>
        [JsonProperty("galrolin_credential")]
        private GalroLinSetting _galroLinCredential;

        [JsonProperty("proxy")]
        private ProxySetting _proxy;

        [JsonProperty("app_version")]
        private string _appVersion;

        [JsonProperty("database_directory")]
        private string _databaseDirectory;

        /// <summary>
        /// Static and shared by every instance; Initialize sets it to a user-facing message when
        /// creating or saving the file fails.
        /// </summary>
        private static string _errorMessage;
        private static EnrolmentAppSettings _instance;

        public static EnrolmentAppSettings Instance
        {
            get
            {
                // The first access builds the object and runs Initialize; later calls return the
                // same object. _instance is assigned before Initialize runs, so it is already
                // non-null while loading.
                if (_instance == null)
                {
                    _instance = new EnrolmentAppSettings();
                    _instance.Initialize();
                }

                return _instance;
            }
        }

        [JsonIgnore]
        public GalroLinSetting GalroLinCredential
        {
            get => this._galroLinCredential;
            set
            {
                this._galroLinCredential = value;
                OnPropertyChanged(nameof(GalroLinCredential));
            }
        }

        [JsonProperty("is_staging")]
        public bool IsStaging { get; set; }

        /// <summary>
        /// Json.NET calls ShouldSerializeIsStaging before writing, so false is left out of the
        /// file; when the key is missing on read, the property keeps its default of false.
        /// </summary>
        public bool ShouldSerializeIsStaging() => IsStaging;

        [JsonProperty("is_live_sync_staging")]
        public bool IsLiveSyncStaging { get; set; }

        public bool ShouldSerializeIsLiveSyncStaging() => IsLiveSyncStaging;


        [JsonIgnore]
        public ProxySetting Proxy
        {
            get => this._proxy;
            set
            {
                this._proxy = value;
                OnPropertyChanged(nameof(Proxy));
            }
        }

        [JsonIgnore]
        public string AppVersion
        {
            get => this._appVersion;
            set
            {
                this._appVersion = value;
                OnPropertyChanged(nameof(AppVersion));
            }
        }

        [JsonIgnore]
        public string DatabaseDirectory
        {
            get => this._databaseDirectory;
            set
            {
                this._databaseDirectory = value;
                OnPropertyChanged(nameof(DatabaseDirectory));
            }
        }

        private void Initialize()
        {
            // Stays true only while the settings file can be reached, so it decides whether the
            // file is read and saved at all.
            var should = true;
            var settingsFile = Path.Combine(WindowHelpers.GetAppDataRoamingPath("Data"), "appsettings.json");
            try
            {
                // Creating an empty file first means the StreamReader below has something to open.
                // That empty content then takes the empty-file path and loads the defaults.
                if (!File.Exists(settingsFile))
                {
                    var fs = File.Create(settingsFile);
                    fs.Flush();
                    fs.Dispose();
                }
            }
            catch (Exception exception)
            {
                // When the file can't even be created, defaults are used in memory, and reading
                // and saving are skipped because should becomes false.
                _errorMessage = "Cannot create app settings file. Please close all running instances and try again!";
                Log.Event(_errorMessage, exception, SharedEnums.LogLevel.Error);
                var newSettings = CreateDefaultSettings();
                UpdateSettings(newSettings);
                should = false;
            }

            if (should)
            {
                var fileHasErrors = false;

                using (var r = new StreamReader(settingsFile))
                {
                    var json = r.ReadToEnd();
                    // An empty or blank file, such as one just created above, counts as broken and
                    // is replaced with defaults.
                    if (json.IsNullOrWhiteSpace())
                    {
                        fileHasErrors = true;
                    }
                    else
                    {
                        try
                        {
                            // Ignore for nulls keeps a null in the JSON from overwriting a field's
                            // value. Ignore for missing members means unknown keys are skipped
                            // instead of throwing.
                            var jsonSettings = new JsonSerializerSettings
                            {
                                NullValueHandling = NullValueHandling.Ignore,
                                MissingMemberHandling = MissingMemberHandling.Ignore
                            };

                            // This builds a separate object through the constructor, not through
                            // Instance, so Initialize doesn't run again. Json.NET returns null
                            // when the text is the literal null.
                            var settings = JsonConvert.DeserializeObject<EnrolmentAppSettings>(json, jsonSettings);
                            if (settings is null)
                            {
                                fileHasErrors = true;
                            }
                            else
                            {
                                // Values are copied onto this object because this is the instance
                                // that Instance hands out.
                                UpdateSettings(settings);
                            }
                        }
                        catch (Exception exception)
                        {
                            fileHasErrors = true;
                            Log.Event($"Cannot load appsettings.json file. Path ({settingsFile})", exception, SharedEnums.LogLevel.Error);
                        }
                    }
                }

                if (fileHasErrors)
                {
                    var newSettings = CreateDefaultSettings();
                    UpdateSettings(newSettings);
                }

                // Saving after every load writes the defaults, or the normalised content, back to
                // disk. If Save returns false, the error message is set.
                if (this.Save() == false)
                {
                    _errorMessage =
                        "Cannot initialize app settings. Please close all running instances and try again!";
                    Log.Event(_errorMessage, SharedEnums.LogLevel.Error);
                    should = false;
                }
            }

            if (!should && _instance is null)
            {
                var newSettings = CreateDefaultSettings();
                UpdateSettings(newSettings);
                return;
            }

            _errorMessage = string.Empty;
        }

        /// <summary>
        /// Copies each value through its public setter, so every change raises a notification. The
        /// credential and proxy objects are shared by reference, and nulls are copied as they are.
        /// </summary>
        private void UpdateSettings(EnrolmentAppSettings settings)
        {
            this.GalroLinCredential = settings.GalroLinCredential;
            this.IsStaging = settings.IsStaging;
            this.IsLiveSyncStaging = settings.IsLiveSyncStaging;
            this.DatabaseDirectory = settings.DatabaseDirectory;
            this.AppVersion = settings.AppVersion;
            this.Proxy = settings.Proxy;
        }

        private EnrolmentAppSettings CreateDefaultSettings()
        {
            var settings = new EnrolmentAppSettings
            {
                GalroLinCredential = null,
                IsStaging = false,
                IsLiveSyncStaging = false,
                DatabaseDirectory = WindowHelpers.GetAppDataRoamingPath("Data"),
                AppVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                Proxy = null,
            };
            return settings;
        }

        /// <summary>
        /// Stored under the "galrolin_credential" key as an object with "email", "token" and "url"
        /// fields, each wrapped by a notifying property.
        /// </summary>
        public class GalroLinSetting : BaseModel
        {
            [JsonProperty("email")]
            private string _email;

            [JsonProperty("token")]
            private string _token;

            [JsonProperty("url")]
            private string _url;

            [JsonIgnore]
            public string Email
            {
                get => this._email;
                set
                {
                    this._email = value;
                    OnPropertyChanged(nameof(Email));
                }
            }

            [JsonIgnore]
            public string Token
            {
                get => this._token;
                set
                {
                    this._token = value;
                    OnPropertyChanged(nameof(Token));
                }
            }

            [JsonIgnore]
            public string Url
            {
                get => this._url;
                set
                {
                    this._url = value;
                    OnPropertyChanged(nameof(Url));
                }
            }
        }

        /// <summary>
        /// Stored under the "proxy" key. The port is kept as a string, so a value such as "8080" is
        /// not checked or converted here.
        /// </summary>
        public class ProxySetting : BaseModel
        {
            [JsonProperty("host")]
            private string _host;

            [JsonProperty("port")]
            private string _port;

            [JsonProperty("username")]
            private string _username;

            [JsonProperty("password")]
            private string _password;

            [JsonIgnore]
            public string Host
            {
                get => _host;
                set
                {
                    _host = value;
                    OnPropertyChanged(nameof(Host));
                }
            }

            [JsonIgnore]
            public string Port
            {
                get => _port;
                set
                {
                    _port = value;
                    OnPropertyChanged(nameof(Port));
                }
            }

            [JsonIgnore]
            public string Username
            {
                get => _username;
                set
                {
                    _username = value;
                    OnPropertyChanged(nameof(Username));
                }
            }

            [JsonIgnore]
            public string Password
            {
                get => _password;
                set
                {
                    _password = value;
                    OnPropertyChanged(nameof(Password));
                }
            }

        }
    }
}
