using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Models;
using Common.Shared;
using Newtonsoft.Json;
using SIMS.Entities;

namespace GalroLin.Processes.Common
{
    /// <summary>
    /// The SIMS user defined fields, as Admissions+ stores them, and the entity types that mark a
    /// person's contact fields. A sibling of <see cref="LookupProcess"/>: the fields are held in a
    /// static field, so the latest instance's read is shared, and compared with the service's.
    /// </summary>
    public class UdfProcess : IUploadFile
    {
        /// <summary>
        /// The SIMS UDFs last read; empty until they are read.
        /// </summary>
        public static List<UdfData.Udf> SimsUdfs { get; set; } = new List<UdfData.Udf>();

        /// <summary>
        /// The root entity type of UDFs held on a person.
        /// </summary>
        public static RootEntityType RootPersonType => UDFCache.GetRootEntityTypes().FirstOrDefault(x => x.Description == "Person");

        /// <summary>
        /// The sub entity type of UDFs held on a contact.
        /// </summary>
        public static SubEntityType SubContactType => UDFCache.GetSubEntityTypes().FirstOrDefault(x => x.Description == "Contact");

        private readonly string _content;

        public List<PropertyChangeGroup> UdfChanges { get; set; } = new List<PropertyChangeGroup>();

        /// <summary>
        /// Reading runs in the constructor, so the content is fixed for the object's lifetime.
        /// </summary>
        public UdfProcess()
        {
            Log.Event("Generate UDF properties");
            _content = Generate();
        }

        public string GetContent()
        {
            return _content;
        }

        /// <summary>
        /// Reflects the last GetDifferences call.
        /// </summary>
        public bool AnyChanges()
        {
            return UdfChanges.Any();
        }

        /// <summary>
        /// Reads every field from the SIMS UDF cache into SimsUdfs. An exception stops the read
        /// and keeps the fields read so far. The content is one line per field: id, description,
        /// type, active, domain and areas, with a header line.
        /// </summary>
        private string Generate()
        {
            SimsUdfs = new List<UdfData.Udf>();

            try
            {
                foreach (UDFSimpleField field in UDFCache.UDFFields)
                {
                    SimsUdfs.Add(new UdfData.Udf
                    {
                        Id = field.FieldID.ToString(),
                        Type = field.FieldTypeCode,
                        Description = field.Description,
                        Active = field.Active,
                        MinValue = GetBound(field, true),
                        MaxValue = GetBound(field, false),
                        LookupOptions = field.LookupType.LookupValues.Cast<LookupValue>()
                            .Select(v => new UdfData.Udf.LookupOption { Id = v.ID.ToString(), Code = v.Code, Description = v.Description, Active = v.Active })
                            .ToList(),
                        Domain = field.RootEntityType.Description,
                        Areas = field.FieldSubEntityTypes.Cast<UDFFieldSubEntityType>().Select(s => s.SubEntityType.Description).ToList()
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Debug("Exception occurs while reading UDFs from SIMS", ex, SharedEnums.LogLevel.Error);
            }

            var csv = new StringBuilder("sims_udf_id,description,type,active,domain,areas\r\n");
            foreach (var udf in SimsUdfs)
            {
                csv.AppendLine(string.Join(",", new[] { udf.Id, udf.Description, udf.Type, udf.Active.ToString(), udf.Domain, string.Join(";", udf.Areas) }
                    .Select(v => "\"" + (v ?? string.Empty).Replace("\"", "\"\"") + "\"")));
            }

            return csv.ToString();
        }

        /// <summary>
        /// A field's lower or upper bound in the form its type takes: a length for text and
        /// aspects, a date, a number; none for the other types.
        /// </summary>
        private static string GetBound(UDFSimpleField field, bool isMinimum)
        {
            switch (field.FieldTypeCode)
            {
                case UDFFieldType.STRING1_CODE:
                case UDFFieldType.STRINGM_CODE:
                case UDFFieldType.INTEGER_CODE:
                case UDFFieldType.ASPECT_CODE:
                    return (isMinimum ? field.MinValueI : field.MaxValueI).ToString();
                case UDFFieldType.DATE_CODE:
                    return (isMinimum ? field.MinValueDT : field.MaxValueDT).ToString("yyyy-MM-dd");
                case UDFFieldType.DOUBLE_CODE:
                case UDFFieldType.DOUBLE2_CODE:
                    return (isMinimum ? field.MinValueD : field.MaxValueD).ToString(System.Globalization.CultureInfo.InvariantCulture);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Compares SimsUdfs with the service's fields by id: a field only in SIMS is Added, one
        /// whose details differ is Updated, and one only on the service is Deleted from SIMS.
        /// Empty groups are left out. When the service's fields cannot be read there are no
        /// changes.
        /// </summary>
        public void GetDifferences()
        {
            UdfChanges = new List<PropertyChangeGroup>();

            try
            {
                var result = Task.Run(() => GalroLin.Helpers.Session.SchoolApiUrl.Get<UdfData>("udfs")).GetAwaiter().GetResult();
                if (result.status != SharedEnums.ApiStatus.Success || result.data?.Udfs == null)
                {
                    Log.Event($"Cannot load UDFs from Admissions+ server: {result.message}");
                    return;
                }

                var galroLinUdfs = result.data.Udfs;
                var added = SimsUdfs.Where(u => galroLinUdfs.All(g => g.Id != u.Id)).ToList();
                var updated = SimsUdfs.Where(u => galroLinUdfs.Any(g => g.Id == u.Id && JsonConvert.SerializeObject(g) != JsonConvert.SerializeObject(u))).ToList();
                var deleted = galroLinUdfs.Where(g => SimsUdfs.All(u => u.Id != g.Id)).ToList();

                UdfChanges = new[] { ("Added", added), ("Updated", updated), ("Deleted from SIMS", deleted) }
                    .Where(g => g.Item2.Any())
                    .Select(g => new PropertyChangeGroup
                    {
                        Status = g.Item1,
                        PropertyChanges = g.Item2.Select(u => new PropertyChange { SimsId = u.Id, Type = u.Type, Name = u.Description, Status = g.Item1, Udf = u }).ToList()
                    })
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Event("Cannot compare UDFs with Admissions+ server", ex);
            }
        }

        /// <summary>
        /// Sends every SIMS field to the service's update_udfs endpoint, which replaces the
        /// fields it holds. It returns false on an API failure or exception.
        /// </summary>
        public bool UpdateGalroLinUdfs()
        {
            try
            {
                var bodyData = new UdfData { Udfs = SimsUdfs };
                var postResult = Task.Run(() => ApiExtensions.Post<object>(GalroLin.Helpers.Session.SchoolApiUrl, "update_udfs", bodyData)).GetAwaiter().GetResult();

                if (postResult.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Update all UDFs from SIMS to Admissions+ successfully");
                    return true;
                }

                Log.All("Update all UDFs from SIMS to Admissions+ failed: " + postResult.message, postResult.exception, SharedEnums.LogLevel.Error);
                return false;
            }
            catch (Exception ex)
            {
                Log.All("Unexpected error occurred while uploading UDFs from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Uploads the content as a log file, as LookupProcess.Upload does for its CSV: skipped
        /// without isForceUpload when GetDifferences found no changes. Failures are logged, not
        /// thrown.
        /// </summary>
        public void Upload(bool isForceUpload = false)
        {
            try
            {
                if (!isForceUpload && UdfChanges.IsEmpty()) return;

                var bodyData = new
                {
                    type = "Udf",
                    email = GalroLin.Helpers.Session.UserEmail,
                    id = ((int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds)
                };

                var postFile = new PostFile
                {
                    Key = "file",
                    Name = $"{DateTime.Now:yyyy_MM_dd_HH_mm_ss}_Udf.csv",
                    Stream = new MemoryStream(Encoding.UTF8.GetBytes(_content))
                };
                var result = Task.Run(() => ApiExtensions.PostFile<object>(GalroLin.Helpers.Session.SchoolApiUrl, postFile, "upload_sims_log", bodyData)).GetAwaiter().GetResult();

                if (result.status == SharedEnums.ApiStatus.Success)
                    Log.All("Upload UDF CSV file from SIMS to Admissions+ successfully");
                else
                    Log.All("Upload UDF CSV file from SIMS to Admissions+ failed: " + result.message, result.exception, SharedEnums.LogLevel.Error);
            }
            catch (Exception ex)
            {
                Log.All("Unexpected error occurred while uploading UDF file from SIMS to Admissions+", ex, SharedEnums.LogLevel.Error);
            }
        }
    }
}
