using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using SIMS.Processes;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// The SIMS agencies sent to Admissions+. A sibling of <see cref="LookupProcess"/>.
    /// </summary>
    public class AgencyProcess
    {
        /// <summary>
        /// One line per SIMS agency: id, name, type, postcode and status, with a header line.
        /// </summary>
        public string GetContent()
        {
            var csv = new StringBuilder("sims_agency_id,name,agency_type,postcode,status\r\n");
            var browser = new BrowseAgency();
            browser.Browse(string.Empty, string.Empty, string.Empty, null, DateTime.Now, string.Empty);
            foreach (var summary in browser.Agencies)
            {
                var editAgency = new EditAgency();
                editAgency.Load(summary.AgencyID, DateTime.Now);
                var agency = editAgency.Agency;
                csv.AppendLine(string.Join(",", new[] { agency.AgencyID.ToString(), agency.AgencyNameAttribute.Value, agency.AgencyType?.Description, agency.AgencyAddress?.Postcode, agency.Status.ToString() }
                    .Select(v => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"")));
            }

            return csv.ToString();
        }

        /// <summary>
        /// Uploads the agencies as a log file, as <see cref="LookupProcess.Upload"/> does the
        /// lookups. Failures are logged, not thrown.
        /// </summary>
        public void Upload(bool isForceUpload = false)
        {
            try
            {
                var csv = GetContent();
                var bodyData = new
                {
                    type = "Agency",
                    email = GalroLin.Helpers.Session.UserEmail,
                    id = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds)
                };

                var postFile = new PostFile
                {
                    Key = "file",
                    Name = $"{DateTime.Now:yyyy_MM_dd_HH_mm_ss}_Agency.csv",
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(csv))
                };
                var result = Task.Run(() => ApiExtensions.PostFile<object>(GalroLin.Helpers.Session.SchoolApiUrl, postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();

                if (result.Item2 == SharedEnums.ApiStatus.Success)
                {
                    Log.All("Upload Agency CSV file from SIMS to Admissions+ successfully");
                }
                else
                {
                    Log.All("Upload Agency CSV file from SIMS to Admissions+ failed: " + result.Item3, result.Item4, SharedEnums.LogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Log.All("Unexpected error occurred while uploading Agency file from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }
    }
}
