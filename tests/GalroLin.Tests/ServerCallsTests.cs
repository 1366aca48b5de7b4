/*
 * Drives the app's ticket, notification and log-upload code against the local test server, then
 * reads what arrived from its GET /state JSON. The constructor sets the school url and user email
 * on the static Session. State fetches a fresh snapshot on each call, so a test can read the
 * server before and after an action. The tests in the collection share one server, so entries from
 * other tests remain; the tests therefore read the last entry or compare counts.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Common.Extensions;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Processes.Common;
using GalroLin.ViewModels;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GalroLin.Tests
{
    /// <summary>
    /// The app's own callers against the server stand-in: what they send is read back from its
    /// GET /state.
    /// </summary>
    [Collection("Server")]
    public class ServerCallsTests
    {
        private readonly ServerFixture _server;

        public ServerCallsTests(ServerFixture server)
        {
            _server = server;
            Session.SchoolApiUrl = server.Url;
            Session.UserEmail = "admissions@northfield.example";
        }

        private JObject State()
        {
            using var client = new HttpClient();
            // GetAwaiter().GetResult() waits synchronously and rethrows the exception itself
            // rather than an AggregateException, so a failed call shows its HTTP error.
            return JObject.Parse(client.GetStringAsync(_server.Url + "state").GetAwaiter().GetResult());
        }

        [Fact]
        public void RaisingATicketSendsTheAttachmentWithTheLogs()
        {
            var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}_steps.txt");
            File.WriteAllText(file, "Step 3 stops");
            var viewModel = new RaiseTicketViewModel();
            // The attachment is a uniquely named temporary file, so its name can be found again
            // among the ticket's files.
            viewModel.Attachments.Add(new Attachment { Name = file.ToFileName(), Path = file });

            Assert.True(viewModel.CreateTicket("Import stops", "It stops at step 3", "PRODUCT_ISSUE"));

            // The last ticket is read because the shared server keeps tickets from earlier tests.
            var ticket = State()["tickets"]!.Last!;
            Assert.Equal("Import stops", (string)ticket["subject"]);
            Assert.Equal("PRODUCT_ISSUE", (string)ticket["category"]);
            var names = ticket["files"]!.Select(f => (string)f["name"]).ToList();
            Assert.Contains(file.ToFileName(), names);
            // CreateTicket adds Event_Log.txt beside the user's attachment.
            Assert.Contains("Event_Log.txt", names);
        }

        [Fact]
        public void ARefusedTicketGivesFalse()
        {
            // The count is taken first, so the test can show that a ticket with a blank subject
            // gives false and adds no ticket.
            var count = State()["tickets"]!.Count();

            Assert.False(new RaiseTicketViewModel().CreateTicket(" ", "No subject", "PRODUCT_ISSUE"));
            Assert.Equal(count, State()["tickets"]!.Count());
        }

        [Fact]
        public void OpeningANotificationMarksItRead()
        {
            // The notifications are requested with the version of the assembly that holds Session.
            var version = new { version = Assembly.GetAssembly(typeof(Session))!.GetName().Version!.ToString() };
            var items = Session.SchoolApiUrl.Get<Notifications>("sims_notifications", version).Result.data.NotificationItems.ToObservableCollection();
            var viewModel = new NotificationCenterViewModel(items, null, true);
            var unread = viewModel.NotificationItems.First();

            // Opening an item must mark it read both on the server, found by pelvania_id, and in
            // the items collection passed to the view model.
            viewModel.UpdateCurrentNotificationItem(unread);

            Assert.True((bool)State()["notifications"]!.Single(n => (string)n["pelvania_id"] == unread.GalroLinId)["is_read"]);
            Assert.True(items.Single(n => n.GalroLinId == unread.GalroLinId).IsRead);
        }

        [Fact]
        public void UploadingLogsSendsEachLogFile()
        {
            // A fresh folder holding only an Updater log, so this run's files are the ones
            // uploaded; updater.log must arrive under a name ending _Updater_Log.txt.
            Session.ExecutingLocation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(Session.ExecutingLocation, "Updater"));
            File.WriteAllText(Path.Combine(Session.ExecutingLocation, "Updater", "updater.log"), "checked");

            new LogProcess().Upload();

            var upload = State()["uploads"]!.Last!;
            Assert.Equal("Log", (string)upload["category"]);
            Assert.Equal(Session.UserEmail, (string)upload["email"]);
            var names = upload["files"]!.Select(f => (string)f["name"]).ToList();
            Assert.Contains(names, n => n.EndsWith("_General_Event_Log.txt"));
            Assert.Contains(names, n => n.EndsWith("_Updater_Log.txt"));
        }
    }
}
