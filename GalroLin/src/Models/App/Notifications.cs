/*
 * JSON models for notifications. Notifications holds a total and a list of NotificationItem
 * entries. Each item carries text, a version range, flags, timestamps, categories, a creator, a
 * code and a PelvaniaStaff. Only IsRead raises OnPropertyChanged; every other property is plain.
 */
using System;
using System.Collections.Generic;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class NotificationItem : BaseModelWithId
    {
        /// <summary>
        /// Nullable like the other flags, so a missing key gives null, which is kept apart from
        /// false.
        /// </summary>
        private bool? _isRead;

        [JsonProperty("subject")]
        public string Subject { get; set; }
        
        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Versions are kept as strings; nothing here parses or compares them.
        /// </summary>
        [JsonProperty("start_version")]
        public string StartVersion { get; set; }

        [JsonProperty("end_version")]
        public string EndVersion { get; set; }

        [JsonProperty("active")]
        public bool? Active { get; set; }

        [JsonProperty("important")]
        public bool? Important { get; set; }

        [JsonProperty("is_read")]
        public bool? IsRead
        {
            get { return _isRead; }
            set
            {
                _isRead = value;
                OnPropertyChanged("IsRead");
            }
        }

        [JsonProperty("created_at")]
        public DateTime? CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime? UpdatedAt { get; set; }

        /// <summary>
        /// The key is the singular "category", but it holds a list of strings.
        /// </summary>
        [JsonProperty("category")]
        public List<string> Categories { get; set; }
        
        [JsonProperty("creator")]
        public string Creator { get; set; }

        [JsonProperty("is_testing")]
        public bool? IsTesting { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
        
        /// <summary>
        /// Ignored by Json.NET, so it is never read from or written to the payload.
        /// </summary>
        [JsonIgnore]
        public bool IsExclude { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so it is matched by its own name "PelvaniaStaff".
        /// </summary>
        public PelvaniaStaff PelvaniaStaff { get; set; }
    }

    public class Notifications : BaseModel
    {
        [JsonProperty("total_number")]
        public int Total { get; set; }

        [JsonProperty("notifications")]
        public List<NotificationItem> NotificationItems { get; set; }
    }
}
