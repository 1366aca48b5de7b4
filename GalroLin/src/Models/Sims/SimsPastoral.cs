/*
 * Holds SIMS pastoral and timetable structure: a pastoral year with its year and registration
 * groups, year groups, classes, academic years, and the SimsIds records that pair app ids with
 * SIMS ids. SimsClass and SimsAcademicYear raise change notifications for their match and
 * selection state so views can bind to them, while the remaining fields are plain data read from
 * JSON or filled in code.
 */
using Common.Models;
using Newtonsoft.Json;
using SIMS.Entities;
using System;
using System.Collections.Generic;
using GalroLin.Models.App;
using System.Collections.ObjectModel;

namespace GalroLin.Models.Sims
{
    public class SimsPastoralYear : BaseModel
    {
        [JsonProperty("sims_id")]
        public int SimsId { get; set; }

        /// <summary>
        /// Year and registration groups arrive as two flat lists; SimsYearGroup.RegistrationGroups
        /// is JsonIgnore, so attaching registration groups to their year group is done in code, not
        /// by deserialization.
        /// </summary>
        [JsonProperty("year_groups")]
        public List<SimsYearGroup> YearGroups { get; set; }

        [JsonProperty("registration_groups")]
        public List<SimsRegistrationGroup> RegistrationGroups { get; set; }
    }

    public class SimsYearGroup : BaseModel
    {
        [JsonProperty("sims_id")]
        public int SimsId { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }

        [JsonProperty("main_supervisor")]
        public string MainSupervisor { get; set; }

        [JsonIgnore]
        public List<SimsRegistrationGroup> RegistrationGroups { get; set; }

        /// <summary>
        /// Not serialized; any value is set in code.
        /// </summary>
        [JsonIgnore]
        public RegistrationGroupCollection RegistrationGroupCollection { get; set; }
    }

    public class SimsClass : BaseModel
    {
        public int SimsClassId { get; set; }
        public string ClassName { get; set; }
        public string Supervisor { get; set; }
        public string Subject { get; set; }
        public string SchemaName { get; set; }
        public string SchemaType { get; set; }
        public string YearGroup { get; set; }
        /// <summary>
        /// StartDate and EndDate are non-nullable, so an unset value is DateTime.MinValue.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        private bool _isMatched;

        /// <summary>
        /// GalroLinClasses is a plain list, while SelectedGalroLinClasses is an
        /// ObservableCollection: replacing it notifies through its setter, and adding or removing
        /// items notifies through the collection itself.
        /// </summary>
        public List<GalroLinClass> GalroLinClasses { get; set; }

        /// <summary>
        /// IsMatched is stored separately and is not computed from SelectedGalroLinClasses.
        /// </summary>
        public bool IsMatched
        {
            get { return _isMatched; }
            set
            {
                _isMatched = value;
                OnPropertyChanged("IsMatched");
            }
        }

        private ObservableCollection<GalroLinClass> _selectedGalroLinClasses;

        public ObservableCollection<GalroLinClass> SelectedGalroLinClasses
        {
            get { return _selectedGalroLinClasses; }
            set
            {
                _selectedGalroLinClasses = value;
                OnPropertyChanged("SelectedGalroLinClasses");
            }
        }
    }

    public class SimsAcademicYear : BaseModel
    {
        [JsonProperty("sims_id")]
        public int SimsId { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Non-nullable dates: with Newtonsoft's default handling a null "start_date" or "end_date"
        /// fails deserialization rather than giving null.
        /// </summary>
        [JsonProperty("start_date")]
        public DateTime StartDate { get; set; }

        [JsonProperty("end_date")]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Note has no JsonProperty attribute, so its key follows the serializer's naming.
        /// </summary>
        public string Note { get; set; }

        private bool _isCurrentAcademicYear;

        /// <summary>
        /// The current, selected and next flags are independent; nothing here keeps only one year
        /// current or selected.
        /// </summary>
        public bool IsCurrentAcademicYear
        {
            get { return _isCurrentAcademicYear; }
            set
            {
                _isCurrentAcademicYear = value;
                OnPropertyChanged("IsCurrentAcademicYear");
            }
        }

        private bool _isSelectedAcademicYear;

        public bool IsSelectedAcademicYear
        {
            get { return _isSelectedAcademicYear; }
            set
            {
                _isSelectedAcademicYear = value;
                OnPropertyChanged("IsSelectedAcademicYear");
            }
        }

        private bool _isNextAcademicYear;

        public bool IsNextAcademicYear
        {
            get { return _isNextAcademicYear; }
            set
            {
                _isNextAcademicYear = value;
                OnPropertyChanged("IsNextAcademicYear");
            }
        }
    }

    public class SimsIds : BaseModel
    {
        [JsonProperty("records")]
        public List<Record> Records { get; set; }

        /// <summary>
        /// Pairs one app id with one SIMS id, both as strings, so numeric ids must be converted by
        /// the caller; IsMainProfile is nullable, so null stays distinct from false.
        /// </summary>
        public class Record : BaseModel
        {
            /// <summary>
            /// Read from "pelvania_id" on the wire; the property name is used only in code.
            /// </summary>
            [JsonProperty("pelvania_id")]
            public string GalroLinId { get; set; }

            [JsonProperty("sims_id")]
            public string SimsId { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("is_main_profile")]
            public bool? IsMainProfile { get; set; }
        }

        /// <summary>
        /// Result is a non-nullable bool, so an absent key reads as false.
        /// </summary>
        public class Response : BaseModel
        {
            [JsonProperty("status")]
            public string Status { get; set; }

            [JsonProperty("result")]
            public bool Result { get; set; }

            [JsonProperty("message")]
            public string Message { get; set; }
        }
    }
}
