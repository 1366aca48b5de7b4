/*
 * Raises support tickets with the user's chosen attachments plus the latest log files, in two
 * variants: a staff call to the session's school API and a guest call that also sends teacher and
 * school details. Both build an anonymous request body, gather the upload files through
 * GetPostFiles and wait synchronously on the async upload. Both return true only on success and
 * return false after logging when the call fails or throws. The Attachments collection is the
 * shared state: the view adds files to it and GetPostFiles reads it at send time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using Common.ViewModels;
using Task = System.Threading.Tasks.Task;

namespace GalroLin.ViewModels
{
    public class RaiseTicketViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing field for Attachments; the constructor fills it with an empty collection so
        /// GetPostFiles can enumerate it before any file is added.
        /// </summary>
        private ObservableCollection<Attachment> _attachments;
        public ObservableCollection<Attachment> Attachments
        {
            get => _attachments;
            set => SetProperty(ref _attachments, value);
        }

        public RaiseTicketViewModel()
        {
            Attachments = new ObservableCollection<Attachment>();
        }

        /// <summary>
        /// This is implementation for the staff raise a ticket in A+
        /// </summary>
        public bool CreateTicket(string subject, string message, string category)
        {
            try
            {
                Log.Event($"Raising ticket with subject: '{subject}' and message: '{message}' to Hubspot");

                // The anonymous object's property names become the body field names, so renaming a
                // parameter renames the field sent.
                var bodyData = new { subject, message, category };
                var postFiles = GetPostFiles();

                // Running the upload inside Task.Run keeps its continuations off the caller's
                // synchronization context, so blocking with GetResult waits on the calling thread
                // for the finished call.
                var (_, result, statusMessage, exception) = Task.Run(async () =>
                    await Session.SchoolApiUrl.PostFiles<object>(postFiles, "create_hubspot_ticket", bodyData)).GetAwaiter().GetResult();

                // The staff variant judges success by status alone; the response body is
                // discarded.
                if (result == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Raised Hubspot ticket successfully");
                    return true;
                }

                Log.Event($"Raised Hubspot ticket failed: {statusMessage}", exception, SharedEnums.LogLevel.Error);
                return false;
            }
            catch (Exception ex)
            {
                Log.Event("Could not create Hubspot ticket", ex, SharedEnums.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// This is implementation for guest user raise a ticket in A+
        /// </summary>
        public bool CreateTicket(string teacherEmail, string teacherName, string schoolName, string subject, string message, string category)
        {
            try
            {
                Log.Event($"Raising ticket with teacher email: '{teacherEmail}' - teacher name: '{teacherName}' - schoolName: '{schoolName}' - subject: '{subject}' - message: '{message}' to Hubspot");

                var bodyData = new { teacherEmail, teacherName, schoolName, subject, message, category };
                var postFiles = GetPostFiles();

                var (response, result, statusMessage, exception) = Task.Run(async () =>
                    await Extensions.ToApiUrl("api").PostFiles<BaseResponse>(postFiles, "create_hubspot_ticket_guest", bodyData)).GetAwaiter().GetResult();

                // The guest variant also fails when the server answers with Success status but a
                // non-empty Errors list.
                if (result != SharedEnums.ApiStatus.Success || response.Errors.IsNotEmpty())
                {
                    Log.Event($"Raised Hubspot ticket failed: {statusMessage}", exception, SharedEnums.LogLevel.Error);
                    return false;
                }

                Log.Event("Raised Hubspot ticket successfully");
                return true;
            }
            catch (Exception ex)
            {
                Log.Event("Could not create Hubspot ticket", ex, SharedEnums.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Get files to upload which include the attachments and debug log files
        /// </summary>
        private List<PostFile> GetPostFiles()
        {
            var postFiles = new List<PostFile>();
            // ToList yields a separate list, so the log entries added below never appear in the
            // bound Attachments collection.
            var attachments = Attachments.Clone().ToList();

            // The latest file of each of four log types is appended under a fixed upload name.
            attachments.Add(new Attachment { Name = "Debug_Log.txt", Path = Log.GetLatestLogFilePath(SharedEnums.LogType.Debug) });
            attachments.Add(new Attachment { Name = "Event_Log.txt", Path = Log.GetLatestLogFilePath() });
            attachments.Add(new Attachment { Name = "General_Debug_Log.txt", Path = Log.GetLatestLogFilePath(SharedEnums.LogType.GeneralDebug) });
            attachments.Add(new Attachment { Name = "General_Event_Log.txt", Path = Log.GetLatestLogFilePath(SharedEnums.LogType.General) });

            foreach (var attachment in attachments)
            {
                // Paths with no file, such as a log type never written, are skipped without
                // logging.
                if (attachment.Path.IsFileExists())
                {
                    try
                    {
                        // Every file uses the same form key ending in [], so the server receives
                        // them as one array field.
                        postFiles.Add(new PostFile
                        {
                            Key = "support_form_files[]",
                            Name = attachment.Name,
                            Stream = attachment.Path.ToMemoryStream()
                        });
                    }
                    catch (Exception ex)
                    {
                        // A file that cannot be read is logged and skipped, and the remaining
                        // files are still gathered.
                        Log.Event($"Cannot attach file: {attachment.Path}", ex, SharedEnums.LogLevel.Error);
                    }
                }
            }

            // Entries whose Stream is null are dropped before upload.
            return postFiles.Where(f => f.Stream != null).ToList();
        }
    }
}
