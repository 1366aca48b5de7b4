using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Processes.Import.Class;
using Common;
using Common.Extensions;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// The class options import's data: the form's class options on A+, the SIMS classes of the
    /// current academic year and how they pair up, and the SIMS academic years and year groups.
    /// </summary>
    public class ImportClassViewModel : ApplicationFormViewModel
    {
        #region - Properties 

        /// <summary>
        /// Set by the page, anew before each load of the SIMS classes and each import.
        /// </summary>
        public ImportClassProcess ImportClassProcess { get; set; }

        private ObservableCollection<SimsAcademicYear> _academicYears;
        public ObservableCollection<SimsAcademicYear> AcademicYears
        {
            get { return _academicYears; }
            set { SetProperty(ref _academicYears, value); }
        }

        private ObservableCollection<SimsYearGroup> _simsYearGroups;
        public ObservableCollection<SimsYearGroup> SimsYearGroups
        {
            get { return _simsYearGroups; }
            set { SetProperty(ref _simsYearGroups, value); }
        }

        private ObservableCollection<GalroLinClass> _galroLinClasses;
        public ObservableCollection<GalroLinClass> GalroLinClasses
        {
            get { return _galroLinClasses; }
            set { SetProperty(ref _galroLinClasses, value); }
        }

        private List<SimsClass> _simsClasses;
        public List<SimsClass> SimsClasses
        {
            get { return _simsClasses; }
            set { SetProperty(ref _simsClasses, value); }
        }

        private ObservableCollection<SimsClass> _matchingClasses;
        /// <summary>
        /// The SIMS classes, each offering the form's A+ classes to pair with and holding those
        /// paired with it.
        /// </summary>
        public ObservableCollection<SimsClass> MatchingClasses
        {
            get { return _matchingClasses; }
            set { SetProperty(ref _matchingClasses, value); }
        }

        private ObservableCollection<ChartItem> _studentsSummary;
        public ObservableCollection<ChartItem> StudentsSummary
        {
            get { return _studentsSummary; }
            set { SetProperty(ref _studentsSummary, value); }
        }

        private ObservableCollection<ChartItem> _classesSummary;
        public ObservableCollection<ChartItem> ClassesSummary
        {
            get { return _classesSummary; }
            set { SetProperty(ref _classesSummary, value); }
        }
        #endregion - Properties 

        #region - Constructor - 

        public ImportClassViewModel() : base(false)
        {
            LoadSimsAcademicYears(false);
            SimsYearGroups = new AcademicYearProcess().GetSimsYearGroups().ToObservableCollection();
            ClearDataSource();
            ResetSummaryStatus();
        }
        #endregion - Constructor - 

        #region - Methods - 

        /// <summary>
        /// Reads SIMS's academic years, the user's current one selected. isReloading fills the
        /// SIMS caches again first, for a current year changed since they were filled.
        /// </summary>
        public void LoadSimsAcademicYears(bool isReloading)
        {
            if (isReloading)
            {
                SimsHelpers.PopulateCaches();
            }

            AcademicYears = new AcademicYearProcess().GetAcademicYears().ToObservableCollection();
        }

        /// <summary>
        /// Fetches every page of the form's class options from A+. A failed page is logged and
        /// skipped.
        /// </summary>
        public void LoadAllClasses(string formId)
        {
            var galroLinClasses = new ObservableCollection<GalroLinClass>();
            var totalPages = 1;
            for (var page = 1; page <= totalPages; page++)
            {
                var queryParams = new { formId, per = Session.PaginationSize, page };
                var (data, _, message, exception) = Task.Run(() => Session.SchoolApiUrl.Get<GalroLinClasses>("classes", queryParams)).GetAwaiter().GetResult();
                if (data?.Classes == null)
                {
                    Log.Event($"Cannot load page {page} of the class options from A+ server: {message}", exception);
                    ErrorMessage = message;
                    continue;
                }

                galroLinClasses = galroLinClasses.Concat(data.Classes).ToObservableCollection();
                if (totalPages == 1)
                {
                    totalPages = data.TotalPage;
                }
            }

            GalroLinClasses = galroLinClasses;
        }

        /// <summary>
        /// Reads the classes of SIMS's current academic year and pairs them with the A+ classes
        /// that A+ already links to them. LoadAllClasses comes first.
        /// </summary>
        public void LoadSimsClasses()
        {
            SimsClasses = ImportClassProcess.GetClasses();
            MatchingClasses = ImportClassProcess.BindMatchingClasses(SimsClasses, GalroLinClasses).ToObservableCollection();
        }

        /// <summary>
        /// Pairs each SIMS class not paired yet with the A+ classes whose code is its name.
        /// </summary>
        public void AutoMatchingClasses()
        {
            MatchingClasses = ImportClassProcess.AutoMatchingClasses(SimsClasses, GalroLinClasses).ToObservableCollection();
        }

        public void UpdateMatchingClass(SimsClass simsClass, List<GalroLinClass> galroLinClasses)
        {
            simsClass.SelectedGalroLinClasses = galroLinClasses.ToObservableCollection();
            simsClass.IsMatched = galroLinClasses.Any();
        }

        public void RemoveMatchedClass(SimsClass simsClass, GalroLinClass galroLinClass)
        {
            simsClass.SelectedGalroLinClasses?.Remove(galroLinClass);
            simsClass.IsMatched = simsClass.SelectedGalroLinClasses?.Any() ?? false;
        }

        public void ClearAllMatchingClasses()
        {
            foreach (var simsClass in MatchingClasses)
            {
                simsClass.SelectedGalroLinClasses = new ObservableCollection<GalroLinClass>();
                simsClass.IsMatched = false;
            }
        }

        public void ClearDataSource()
        {
            Students = new ObservableCollection<Student>();
            GalroLinClasses = new ObservableCollection<GalroLinClass>();
            SimsClasses = new List<SimsClass>();
            MatchingClasses = new ObservableCollection<SimsClass>();
        }

        public void ResetSummaryStatus()
        {
            StudentsSummary = new ObservableCollection<ChartItem>();
            ClassesSummary = new ObservableCollection<ChartItem>();
        }
        #endregion - Methods - 
    }
}
