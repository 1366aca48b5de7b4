/*
 * Loads SIMS summary counts and academic years when the dashboard is built, and rebuilds two chart
 * series each time an application form is picked. The constructor takes the username from Session,
 * then runs LoadSimsData and LoadAcademicYears in turn, posting a loading message before each.
 * UpdateApplicationForm marks one entry of ApplicationForms as selected and sums its five status
 * counts into TotalStudents. From that total it fills AdmissionsStatuses and StudentDetails,
 * lifting zero counts to a small visible size. It then calls UpdateStudentMaximum to set the chart
 * ceiling from the admissions values. Each SIMS count is also copied into App.AppTracking.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using GalroLin.Helpers;
using static GalroLin.Helpers.Enums;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using GalroLin.Processes.Common;
using GalroLin.Processes.Export;
using GalroLin.Processes.Import.Class;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.Shared;
using SharedConstants = Common.Shared.SharedConstants;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// Passes false to the ApplicationFormViewModel base constructor, and relies on the
    /// ApplicationForms list for the per-form status counts.
    /// </summary>
    public class DashboardViewModel : ApplicationFormViewModel
    {
        /// <summary>
        /// Backing field for the chart axis ceiling, which only UpdateStudentMaximum writes.
        /// </summary>
        private double _studentMaximum;

        public double StudentMaximum
        {
            get { return _studentMaximum; }
            set { SetProperty(ref _studentMaximum, value); }
        }

        /// <summary>
        /// Uses a plain setter, so replacing the collection in LoadAcademicYears raises no
        /// property-change notification, unlike the SetProperty-backed properties.
        /// </summary>
        public ObservableCollection<SimsAcademicYear> AcademicYears { get; set; }

        private ObservableCollection<ChartItem> _admissionsStatuses;
        public ObservableCollection<ChartItem> AdmissionsStatuses
        {
            get { return _admissionsStatuses; }
            set { SetProperty(ref _admissionsStatuses, value); }
        }

        private ObservableCollection<ChartItem> _studentDetails;
        public ObservableCollection<ChartItem> StudentDetails
        {
            get { return _studentDetails; }
            set { SetProperty(ref _studentDetails, value); }
        }

        private string _galroLinUsername;
        public string GalroLinUsername
        {
            get { return _galroLinUsername; }
            set { SetProperty(ref _galroLinUsername, value); }
        }

        private string _simsUsername;
        public string SimsUsername
        {
            get { return _simsUsername; }
            set { SetProperty(ref _simsUsername, value); }
        }

        private string _currentAcademicYear;
        public string CurrentAcademicYear
        {
            get { return _currentAcademicYear; }
            set { SetProperty(ref _currentAcademicYear, value); }
        }

        private int _simsStudents;
        public int SimsStudents
        {
            get { return _simsStudents; }
            set { SetProperty(ref _simsStudents, value); }
        }

        private int _simsApplications;
        public int SimsApplications
        {
            get { return _simsApplications; }
            set { SetProperty(ref _simsApplications, value); }
        }

        private int _simsClasses;
        public int SimsClasses
        {
            get { return _simsClasses; }
            set { SetProperty(ref _simsClasses, value); }
        }

        private int _simsLookups;
        public int SimsLookups
        {
            get { return _simsLookups; }
            set { SetProperty(ref _simsLookups, value); }
        }

        private int _simsUdfs;
        public int SimsUdfs
        {
            get { return _simsUdfs; }
            set { SetProperty(ref _simsUdfs, value); }
        }

        private int _simsMedicalPractices;
        public int SimsMedicalPractices
        {
            get { return _simsMedicalPractices; }
            set { SetProperty(ref _simsMedicalPractices, value); }
        }

        /// <summary>
        /// Holds the five admission status counts of the selected form, summed as a double. Because
        /// it is a double, the divisions in UpdateApplicationForm give fractional percentages
        /// rather than truncated integers.
        /// </summary>
        public double TotalStudents { get; set; }

        /// <summary>
        /// SIMS data loads before academic years. LoadSimsData catches its own exceptions, so a
        /// SIMS failure still lets the academic years load.
        /// </summary>
        public DashboardViewModel() : base(false)
        {
            AdmissionsStatuses = new ObservableCollection<ChartItem>();
            StudentDetails = new ObservableCollection<ChartItem>();

            // Username
            GalroLinUsername = Session.UserEmail;

            LoadingHelpers.UpdateMessage("Loading SIMS data", SharedEnums.MessageType.INFO);
            LoadSimsData();

            LoadingHelpers.UpdateMessage("Loading Academic years", SharedEnums.MessageType.INFO);
            LoadAcademicYears();
        }

        /// <summary>
        /// A negative index returns at once and leaves the selection and both chart series
        /// unchanged.
        /// </summary>
        public void UpdateApplicationForm(int formIndex)
        {
            if (formIndex < 0)
            {
                return;
            }

            // All flags are cleared first so that exactly one form ends up selected.
            foreach (var form in ApplicationForms)
            {
                form.IsSelected = false;
            }

            ApplicationForms[formIndex].IsSelected = true;

            // The external-completion counts are left out of this total, although StudentDetails
            // later shows them as shares of it.
            TotalStudents = (ApplicationForms[formIndex].AwaitingReference + ApplicationForms[formIndex].Completed + ApplicationForms[formIndex].Declined + ApplicationForms[formIndex].Incomplete + ApplicationForms[formIndex].Withdrawn) * 1.0f;

            // When TotalStudents is 0, each bar gets NormalizedValue 1 and both percentages 0.
            // Otherwise a zero count becomes total/200, so a zero bar stays visible. For example,
            // with 400 applicants and 0 withdrawn, NormalizedValue is 2 and NormalizedPercentage
            // is 1. With 100 awaiting reference, Percentage is 25.
            AdmissionsStatuses = new ObservableCollection<ChartItem>
            {
                new ChartItem { Label = "Awaiting Reference", Color = SharedConstants.COLOR_CHART_GREEN, Value = ApplicationForms[formIndex].AwaitingReference, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].AwaitingReference, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].AwaitingReference / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : NormalizeData((ApplicationForms[formIndex].AwaitingReference / TotalStudents) * 100) },
                new ChartItem { Label = "Withdrawn", Color = SharedConstants.COLOR_CHART_PINK, Value = ApplicationForms[formIndex].Withdrawn, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].Withdrawn, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].Withdrawn / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : NormalizeData((ApplicationForms[formIndex].Withdrawn / TotalStudents) * 100) },
                new ChartItem { Label = "Declined", Color = SharedConstants.COLOR_CHART_GRAY, Value = ApplicationForms[formIndex].Declined, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].Declined, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].Declined / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : NormalizeData((ApplicationForms[formIndex].Declined / TotalStudents) * 100) },
                new ChartItem { Label = "Incomplete", Color = SharedConstants.COLOR_CHART_CYAN, Value = ApplicationForms[formIndex].Incomplete, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].Incomplete, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].Incomplete / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : NormalizeData((ApplicationForms[formIndex].Incomplete / TotalStudents) * 100) },
                new ChartItem { Label = "Completed", Color = SharedConstants.COLOR_CHART_YELLOW, Value = ApplicationForms[formIndex].Completed, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].Completed, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].Completed / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : NormalizeData((ApplicationForms[formIndex].Completed / TotalStudents) * 100) }
            };

            // The first bar is the total itself at a fixed 100%. Here NormalizedPercentage is the
            // normalized value over the total, unlike the admissions series, which normalizes the
            // percentage. So 0 external completions out of 400 give 2/400*100 = 0.5.
            StudentDetails = new ObservableCollection<ChartItem>
            {
                new ChartItem { Label = "All applicants", Color = SharedConstants.COLOR_CHART_BLUE, Value = TotalStudents, NormalizedValue = (TotalStudents == 0) ? 1 : TotalStudents, Percentage = 100, NormalizedPercentage = 100 },
                new ChartItem { Label = "Completed applicants", Color = SharedConstants.COLOR_CHART_RED, Value = ApplicationForms[formIndex].Completed, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].Completed, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].Completed / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : (NormalizeData(ApplicationForms[formIndex].Completed, TotalStudents) / TotalStudents) * 100 },
                new ChartItem { Label = "Completed external applicants", Color = SharedConstants.COLOR_CHART_YELLOW, Value = ApplicationForms[formIndex].ExternalCompleted, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].ExternalCompleted, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].ExternalCompleted / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : (NormalizeData(ApplicationForms[formIndex].ExternalCompleted, TotalStudents) / TotalStudents) * 100 },
                new ChartItem { Label = "Completed external applicants imported to SIMS", Color = SharedConstants.COLOR_CHART_GREEN, Value = ApplicationForms[formIndex].ExternalCompletedWithSimsId, NormalizedValue = (TotalStudents == 0) ? 1 : NormalizeData(ApplicationForms[formIndex].ExternalCompletedWithSimsId, TotalStudents), Percentage = (TotalStudents == 0) ? 0 : (ApplicationForms[formIndex].ExternalCompletedWithSimsId / TotalStudents) * 100, NormalizedPercentage = (TotalStudents == 0) ? 0 : (NormalizeData(ApplicationForms[formIndex].ExternalCompletedWithSimsId, TotalStudents) / TotalStudents) * 100 }
            };

            // The ceiling comes from AdmissionsStatuses only; StudentDetails values, including the
            // total bar, are not considered.
            UpdateStudentMaximum();
        }

        /// <summary>
        /// Finds the smallest multiple of 10 that exceeds the largest admissions count by at least
        /// 10% of itself. For a largest count of 47, 50 is rejected (headroom 3/50 = 0.06) and 60
        /// is accepted (13/60 ≈ 0.22). If every count is 0, the 0/0 ratio is NaN, which fails the
        /// comparison, so the loop carries on and settles on 10.
        /// </summary>
        private void UpdateStudentMaximum()
        {
            // Max would throw on an empty sequence. UpdateApplicationForm always fills five items
            // before calling this method.
            var highestValue = AdmissionsStatuses.Select(s => s.Value).Max();
            var roundedValue = (long)Math.Ceiling(highestValue);

            while (true)
            {
                // Headroom is measured from the truncated integer part, so a largest value of 45.5
                // is measured from 45.
                float threshold = (roundedValue - (long)highestValue) * 1.0f;

                // The value is already processed, so we check that the value is still the biggest value available.
                // Also, we check if the value needs to be pushed higher for the graph to look better.
                if (roundedValue % 10 == 0 && (threshold / roundedValue) >= 0.1f)
                {
                    break;
                }

                roundedValue += 1;
            }

            StudentMaximum = roundedValue;
        }

        /// <summary>
        /// Non-zero values pass through unchanged. A zero becomes total/200 when a positive total
        /// is given, and 1 otherwise, which includes calls that omit the total.
        /// </summary>
        private double NormalizeData(double value, double total = 0)
        {
            if (value == 0)
            {
                value = total > 0 ? total / 200 : 1;
            }

            return value;
        }

        /// <summary>
        /// With needReloadAcademicYears false, the method leaves AcademicYears untouched.
        /// </summary>
        public void LoadAcademicYears(bool needReloadAcademicYears = true)
        {
            var academicYearProcess = new AcademicYearProcess();

            if (needReloadAcademicYears)
            {
                AcademicYears = academicYearProcess.GetAcademicYears().ToObservableCollection();
            }
        }

        /// <summary>
        /// Each step stores its count in a property and then mirrors it into App.AppTracking. An
        /// exception stops the remaining steps, but values already set are kept.
        /// </summary>
        public void LoadSimsData()
        {
            try
            {
                SimsUsername = SIMS.Entities.Cache.CurrentUser.ShortName;
                App.AppTracking.SimsUsername = SimsUsername;

                var academicYearProcess = new AcademicYearProcess();
                // The selected year is taken from a fresh fetch. If no year is flagged as
                // selected, the description falls back to an empty string.
                var currentAcademicYear = academicYearProcess.GetAcademicYears().FirstOrDefault(y => y.IsSelectedAcademicYear);
                CurrentAcademicYear = currentAcademicYear?.Description ?? string.Empty;
                App.AppTracking.SimsAcademicYear = CurrentAcademicYear;

                LoadingHelpers.UpdateMessage("Loading SIMS student data", SharedEnums.MessageType.INFO);
                var simsStudentProcess = new SIMS.Processes.SimsStudentProcess();
                // Only the size of the returned lists is kept, here and in the application and
                // class loads below.
                SimsStudents = simsStudentProcess.GetSimsCurrentStudents().Count;
                App.AppTracking.SimsEnrolledStudents = SimsStudents;

                LoadingHelpers.UpdateMessage("Loading SIMS application data", SharedEnums.MessageType.INFO);
                var exportApplicationProcess = new ExportApplicationProcess();
                // Counts only the applications returned for ApplicationBrowserMode.Current.
                SimsApplications = exportApplicationProcess.GetSimsApplications(ApplicationBrowserMode.Current).Count;
                App.AppTracking.SimsApplications = SimsApplications;

                LoadingHelpers.UpdateMessage("Loading SIMS class data", SharedEnums.MessageType.INFO);
                var importClassProcess = new ImportClassProcess();
                SimsClasses = importClassProcess.GetClasses().Count;
                App.AppTracking.SimsClasses = SimsClasses;

                // These three counts read collections already held statically on their process
                // classes, so this method does not reload them. SimsMedicalPractices is taken from
                // the agency collection.
                SimsLookups = LookupProcess.SimsLookups.Count;
                SimsUdfs = UdfProcess.SimsUdfs.Count;
                SimsMedicalPractices = AgencyProcess.SimsAgencies.Count;

                App.AppTracking.SimsLookups = SimsLookups;
                App.AppTracking.SimsUdfs = SimsUdfs;
                App.AppTracking.SimsMedicalPractices = SimsMedicalPractices;
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so the dashboard still opens, and any
                // count not yet reached keeps its previous value.
                Log.Event("Cannot load SIMS data", ex);
            }
        }
    }
}
