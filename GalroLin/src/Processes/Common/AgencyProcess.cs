using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using Newtonsoft.Json;
using SIMS.Entities;
using SIMS.Processes;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// The SIMS agencies sent to Admissions+. A sibling of <see cref="LookupProcess"/>: the
    /// medical practices (agencies of type Medical, the only type the app links) are held in a
    /// static field, so the latest instance's read is shared, and compared with the service's.
    /// </summary>
    public class AgencyProcess : IUploadFile
    {
        public static List<AgencyData.Agency> SimsAgencies = new List<AgencyData.Agency>();

        public List<PropertyChangeGroup> AgencyChanges { get; set; } = new List<PropertyChangeGroup>();

        /// <summary>
        /// Reading runs in the constructor, so creating this object reads the SIMS agencies
        /// again.
        /// </summary>
        public AgencyProcess()
        {
            Log.Event("Generate Agency properties");
            Generate();
        }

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
        /// Reflects the last GetDifferences call.
        /// </summary>
        public bool AnyChanges()
        {
            return AgencyChanges.Any();
        }

        /// <summary>
        /// Reads every agency of type Medical with its address and telephones into SimsAgencies.
        /// An exception stops the read and keeps the agencies read so far.
        /// </summary>
        private void Generate()
        {
            SimsAgencies = new List<AgencyData.Agency>();

            try
            {
                var browser = new BrowseAgency();
                browser.Browse(string.Empty, string.Empty, string.Empty, null, DateTime.Now, string.Empty);

                foreach (var summary in browser.Agencies)
                {
                    var editAgency = new EditAgency();
                    editAgency.Load(summary.AgencyID, DateTime.Now);
                    var agency = editAgency.Agency;
                    if (agency == null || agency.AgencyID == -1 || agency.AgencyType?.Description?.ToLowerTrim() != "Medical".ToLowerTrim()) continue;

                    var address = agency.AgencyAddress;
                    SimsAgencies.Add(new AgencyData.Agency
                    {
                        SimsAgencyId = agency.AgencyID.ToString(),
                        SimsAddressId = agency.AddressID > 0 ? agency.AddressID : null,
                        Name = summary.AgencyName,
                        Type = agency.AgencyType.Description,
                        Telephones = agency.Telephones.Value.Cast<AgencyTelephone>()
                            .Select(t => new SimsTelephone { Location = t.Location?.Description, Device = t.DeviceAttribute.Value?.Description, Main = t.Main, Number = t.Number })
                            .ToList(),
                        Postcode = address?.Postcode,
                        Apartment = address?.Apartment,
                        HouseName = address?.HouseName,
                        HouseNumber = address?.HouseNumber,
                        Street = address?.Street,
                        PostTown = address?.PostTown,
                        Town = address?.Town,
                        County = address?.County,
                        Country = address?.Country?.Description,
                        District = address?.District
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Exception occurs while reading agencies from SIMS", ex, SharedEnums.LogLevel.Error);
            }
        }

        /// <summary>
        /// Compares SimsAgencies with the service's agencies by SIMS id: an agency only in SIMS
        /// is Added, one whose details differ is Updated, and one only on the service is Deleted
        /// from SIMS. Empty groups are left out. When the service's agencies cannot be read there
        /// are no changes.
        /// </summary>
        public void GetDifferences()
        {
            AgencyChanges = new List<PropertyChangeGroup>();

            try
            {
                var result = Task.Run(() => GalroLin.Helpers.Session.SchoolApiUrl.Get<AgencyData>("agencies")).GetAwaiter().GetResult();
                if (result.status != SharedEnums.ApiStatus.Success || result.data?.Agencies == null)
                {
                    Log.Event($"Cannot load agencies from Admissions+ server: {result.message}");
                    return;
                }

                var galroLinAgencies = result.data.Agencies;
                var added = SimsAgencies.Where(a => galroLinAgencies.All(g => g.SimsAgencyId != a.SimsAgencyId)).ToList();
                var updated = SimsAgencies.Where(a => galroLinAgencies.Any(g => g.SimsAgencyId == a.SimsAgencyId && JsonConvert.SerializeObject(g) != JsonConvert.SerializeObject(a))).ToList();
                var deleted = galroLinAgencies.Where(g => SimsAgencies.All(a => a.SimsAgencyId != g.SimsAgencyId)).ToList();

                AgencyChanges = new[] { ("Added", added), ("Updated", updated), ("Deleted from SIMS", deleted) }
                    .Where(g => g.Item2.Any())
                    .Select(g => new PropertyChangeGroup
                    {
                        Status = g.Item1,
                        PropertyChanges = g.Item2.Select(a => new PropertyChange { SimsId = a.SimsAgencyId, Type = a.Type, Name = a.Name, Postcode = a.Postcode, Status = g.Item1, Agency = a }).ToList()
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot compare agencies with Admissions+ server", ex);
            }
        }

        /// <summary>
        /// Sends every SIMS medical practice to the service's update_agencies endpoint, which
        /// replaces the agencies it holds. It returns false on an API failure or exception.
        /// </summary>
        public bool UpdateGalroLinAgencies()
        {
            try
            {
                var bodyData = new AgencyData { Agencies = SimsAgencies };
                var postResult = Task.Run(() => ApiExtensions.Post<object>(GalroLin.Helpers.Session.SchoolApiUrl, "update_agencies", bodyData)).GetAwaiter().GetResult();

                if (postResult.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Update all agencies from SIMS to Admissions+ successfully");
                    return true;
                }

                Log.All("Update all agencies from SIMS to Admissions+ failed: " + postResult.message, postResult.exception, SharedEnums.LogLevel.Error);
                return false;
            }
            catch (Exception ex)
            {
                Log.All("Unexpected error occurred while uploading agencies from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Uploads the agencies as a log file, as <see cref="LookupProcess.Upload"/> does the
        /// lookups: skipped without isForceUpload when GetDifferences found no changes. Failures
        /// are logged, not thrown.
        /// </summary>
        public void Upload(bool isForceUpload = false)
        {
            try
            {
                if (!isForceUpload && AgencyChanges.IsEmpty()) return;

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
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(GetContent()))
                };
                var result = Task.Run(() => ApiExtensions.PostFile<object>(GalroLin.Helpers.Session.SchoolApiUrl, postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();

                if (result.status == SharedEnums.ApiStatus.Success)
                    Log.All("Upload Agency CSV file from SIMS to Admissions+ successfully");
                else
                    Log.All("Upload Agency CSV file from SIMS to Admissions+ failed: " + result.message, result.exception, SharedEnums.LogLevel.Error);
            }
            catch (Exception ex)
            {
                Log.All("Unexpected error occurred while uploading Agency file from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }
    }
}
