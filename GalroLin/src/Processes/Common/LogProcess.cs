/*
 * Collects the latest debug and event log files, plus an updater configuration file and updater
 * log when present, loads each into a memory stream, and posts them in one request to the school
 * API URL held in Session. The steps run in order: check the URL, build the sender metadata, list
 * the four core log files, add any updater files, drop entries whose stream is null, post and
 * wait, then log the outcome. Every file name shares one timestamp prefix, so a single upload's
 * files can be grouped. Any exception is caught and logged, and because the method returns
 * nothing, callers cannot tell whether the upload succeeded.
 */
using GalroLin.Helpers;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;

namespace GalroLin.Processes.Common
{
    public class LogProcess
    {
        public void Upload()
        {
            try
            {
                //  Do not upload if A+ school API URL is empty
                if (Session.SchoolApiUrl.IsNullOrWhiteSpace())
                {
                    // No files are read when the URL is missing.
                    Log.Event("Cannot upload log files to A+ since the URL is blank");
                    return;
                }

                Log.Event("Uploading log files to Admissions+");

                // The prefix uses local time with underscores as separators, while
                // publisher_created below is taken from UTC.
                string fileNamePrefix = DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss");

                // publisher_created is whole seconds since the Unix epoch, truncated by the int
                // cast. For example, 90.7 seconds after the epoch is sent as 90.
                var bodyData = new
                {
                    publisher_name = "Log",
                    publisher_email = Session.UserEmail,
                    publisher_created = (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds
                };

                //  Structure post file data for upload, including metadata:
                var postFiles = new List<PostFile>() {
                    //  Core log files
                    new PostFile {
                        // Every entry uses the same key, so all files are sent under one repeated
                        // form field.
                        Key = "multiple_files[]",
                        Stream = Log.GetLatestLogFilePath(SharedEnums.LogType.Debug).ToMemoryStream(),
                        Name = fileNamePrefix + "_" + "Debug_Log.txt"
                    },
                    new PostFile {
                        Key = "multiple_files[]",
                        Stream = Log.GetLatestLogFilePath(SharedEnums.LogType.Event).ToMemoryStream(),
                        Name = fileNamePrefix + "_" + "Event_Log.txt"
                    },
                    new PostFile {
                        Key = "multiple_files[]",
                        Stream = Log.GetLatestLogFilePath(SharedEnums.LogType.GeneralDebug).ToMemoryStream(),
                        Name = fileNamePrefix + "_" + "General_Debug_Log.txt"
                    },
                    new PostFile {
                        Key = "multiple_files[]",
                        Stream = Log.GetLatestLogFilePath(SharedEnums.LogType.GeneralEvent).ToMemoryStream(),
                        Name = fileNamePrefix + "_" + "General_Event_Log.txt"
                    }
                };


                //  Check for existence of updater logs (and configuration) to also send:
                string updaterDirPath = Path.Combine(Session.ExecutingLocation, "Updater");

                // A missing updater directory or file is skipped silently, so an upload can carry
                // four to six files, fewer if some streams are null.
                if (Directory.Exists(updaterDirPath))
                {
                    //  Retrieve file paths
                    var updaterConfigurationFilePath = Path.Combine(updaterDirPath, "sims_app_updater_configuration_file.aiu");
                    var updaterLogFilePath = Path.Combine(updaterDirPath, "updater.log");

                    //  Add to post file collection accordingly
                    if (File.Exists(updaterConfigurationFilePath))
                    {
                        // The configuration file is sent under a .txt name regardless of its real
                        // extension.
                        postFiles.Add(new PostFile
                        {
                            Key = "multiple_files[]",
                            Stream = updaterConfigurationFilePath.ToMemoryStream(),
                            Name = fileNamePrefix + "_" + "Updater_Configuration.txt"
                        });
                    }

                    if (File.Exists(updaterLogFilePath))
                    {
                        postFiles.Add(new PostFile
                        {
                            Key = "multiple_files[]",
                            Stream = updaterLogFilePath.ToMemoryStream(),
                            Name = fileNamePrefix + "_" + "Updater_Log.txt"
                        });
                    }
                }

                //  Filter-out null streams
                postFiles = postFiles.Where(f => f.Stream != null).ToList();

                //  Return if all post files are empty to avoid sending null data:
                if (postFiles.IsEmpty()) return;

                // The post runs on the thread pool and this thread blocks until it finishes.
                // GetResult rethrows the task's own exception rather than an AggregateException,
                // so the catch below logs it directly.
                var result = Task.Run(() => Session.SchoolApiUrl.PostFiles<object>(postFiles, "upload_sims_log", bodyData, null, null)).GetAwaiter().GetResult();

                // Item2 carries the status. Only Success counts, and any other status is logged
                // with Item3 as text and Item4 as the second argument.
                if (result.Item2 == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Upload logs file to Admissions+ successfully");
                    
                }
                else
                {
                    Log.All($"Upload logs file to Admissions+ failed: {result.Item3}", result.Item4);
                }
            }
            catch (Exception ex)
            {
                Log.All("Could not upload log file to Admissions+", ex);
            }
        }
    }
}
