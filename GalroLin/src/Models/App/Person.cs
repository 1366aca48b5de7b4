using System;
using System.Collections.Generic;
using Common.Extensions;
using Common.Models;
using Newtonsoft.Json;
using GalroLin.Models.Sims;

#nullable enable
namespace GalroLin.Models.App
{
    /// <summary>
    /// Shared base for people exchanged with the admissions service, holding address, names,
    /// emails, telephones and sync messages. Only Gender and IsInvalidDataConfirmed raise change
    /// notifications. The other properties are plain auto-properties, so a bound view only
    /// refreshes when one of those two is set. Email and the Emails list are both serialized, while
    /// Telephone and the two location labels are JsonIgnore and kept only locally.
    /// </summary>
    public class Person : BaseModelWithId
    {
        /// <summary>
        /// Backing field for Gender, which raises change notifications. The JsonIgnore keeps the
        /// field out of serialization; the value goes out only through the public Gender property.
        /// </summary>
        [JsonIgnore] private string? _gender;
        /// <summary>
        /// Backing field for IsInvalidDataConfirmed. It is local state only and never serialized.
        /// </summary>
        [JsonIgnore] private bool _isInvalidDataConfirmed;

        /// <summary>
        /// Sims address id
        /// </summary>
        [JsonProperty("sims_address_id")]
        public int? SimsAddressId { get; set; }

        /// <summary>
        /// Post code
        /// Sims: 'POST_CODE'
        /// </summary>
        [JsonProperty("postcode")]
        public string? Postcode { get; set; }

        /// <summary>
        /// Street
        /// Sims: 'STREET'
        /// </summary>
        [JsonProperty("street")]
        public string? Street { get; set; }

        /// <summary>
        /// Apartment
        /// Sims: 'BUILD_NO'
        /// </summary>
        [JsonProperty("apartment")]
        public string? Apartment { get; set; }

        /// <summary>
        /// House name
        /// Sims: 'BUILD_NAME'
        /// </summary>
        [JsonProperty("house_name")]
        public string? HouseName { get; set; }

        /// <summary>
        /// Post Town
        /// Sims: 'POST_TOWN'
        /// </summary>
        [JsonProperty("post_town")]
        public string? PostTown { get; set; }

        /// <summary>
        /// District
        /// Sims: 'LOCALITY'
        /// </summary>
        [JsonProperty("district")]
        public string? District { get; set; }

        /// <summary>
        /// County
        /// Sims: 'COUNTY'
        /// </summary>
        [JsonProperty("county")]
        public string? County { get; set; }

        /// <summary>
        /// Country
        /// Sims: 'COUNTRY'
        /// </summary>
        [JsonProperty("country")]
        public string? Country { get; set; }




        /// <summary>
        /// Gender
        /// </summary>
        [JsonProperty("gender")]
        public string? Gender
        {
            // Returns the stored value as is. Null means the gender is not known.
            get => _gender;
            // Setting the value always raises the notification, even when the new value equals the
            // old one.
            set
            {
                // The field is assigned before the event is raised, so handlers read the new
                // value.
                _gender = value;
                // Tells bound views that Gender changed, so they refresh.
                OnPropertyChanged(nameof(Gender));
            }
        }

        /// <summary>
        /// Middle name
        /// Sims: 'MIDDLE_NAME'
        /// </summary>
        [JsonProperty("middle_name")]
        public string? MiddleName { get; set; }


        /// <summary>
        /// Emails
        /// </summary>
        [JsonProperty("emails")]
        public List<SimsEmail>? Emails { get; set; }

        /// <summary>
        /// The first email
        /// </summary>
        [JsonProperty("email")]
        public string? Email { get; set; }

        /// <summary>
        /// Label email like Home or Work
        /// </summary>
        [JsonIgnore]
        public string? EmailLocation { get; set; }

        /// <summary>
        /// All the telephones
        /// </summary>
        [JsonProperty("telephones")]
        public List<SimsTelephone>? Telephones { get; set; }

        /// <summary>
        /// The first telephone
        /// </summary>
        [JsonIgnore]
        public string? Telephone { get; set; }

        /// <summary>
        /// Label telephone like Home or Work
        /// </summary>
        [JsonIgnore]
        public string? TelephoneLocation { get; set; }

        /// <summary>
        /// The last sync date
        /// </summary>
        [JsonProperty("last_sims_synced_at")]
        public DateTime? LastSimsSyncedAt { get; set; }

        /// <summary>
        /// Sims message in the process.
        /// </summary>
        [JsonProperty("message")]
        public string? Message { get; set; }

        /// <summary>
        /// Sims error in the process.
        /// </summary>
        [JsonProperty("error")]
        public string? Error { get; set; }

        /// <summary>
        /// The row number in the table.
        /// </summary>
        [JsonIgnore]
        public int Number { get; set; }

        /// <summary>
        /// Boolean to inform if the contact meets the requirements to perform a matching.
        /// </summary>
        [JsonIgnore]
        public bool CanMatch { get; set; }

        /// <summary>
        /// Determine whether the client Sims data has been confirmed and accepted.
        /// </summary>
        [JsonIgnore]
        public bool IsInvalidDataConfirmed
        {
            // Defaults to false until the user confirms the data.
            get => _isInvalidDataConfirmed;
            // Setting the value always raises the notification, even when the new value equals the
            // old one.
            set
            {
                // The field is assigned before the event is raised, so handlers that read the
                // property see the new value.
                _isInvalidDataConfirmed = value;
                // Tells bound views that IsInvalidDataConfirmed changed, so controls that depend
                // on the confirmation update.
                OnPropertyChanged(nameof(IsInvalidDataConfirmed));
            }
        }
    }

    /// <summary>
    /// The API response from a request to get the students in SIMS.
    /// </summary>
    public class Students
    {
        /// <summary>
        /// The total number of students.
        /// </summary>
        [JsonProperty("total_number")]
        public int TotalNumber { get; set; }

        /// <summary>
        /// The total number of pages for the pagination engine.
        /// </summary>
        [JsonProperty("total_pages")]
        public int TotalPages { get; set; }

        /// <summary>
        /// Students that need an update from SIMS.
        /// </summary>
        [JsonProperty("students")]
        public List<Student>? UpdatedStudents { get; set; }
    }
}
