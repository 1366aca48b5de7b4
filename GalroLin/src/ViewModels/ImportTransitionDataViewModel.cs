/*
 * Loads transition data items and students for one form from the school API and keeps them as
 * bindable collections with chart summaries. GetGalroLinTransitionData keeps the full list in
 * AllTransitionData, shows only active items in TransitionData and sets TransitionDataErrorMessage
 * when nothing usable arrives. LoadStudents pages through the student endpoint and sorts the
 * result into Students. ClearDataSource empties every collection, while ResetSummaryStatus empties
 * only the two chart collections and leaves loaded items in place.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;


namespace GalroLin.ViewModels
{
    public class ImportTransitionDataViewModel : ApplicationFormViewModel
    {
        private ObservableCollection<TransitionDataItem> _transitionData;
        private ObservableCollection<ChartItem> _transitionDataSummary;
        private ObservableCollection<ChartItem> _studentsSummary;

        public List<TransitionDataItem> AllTransitionData { get; set; }

        public ObservableCollection<TransitionDataItem> TransitionData
        {
            get => _transitionData;
            set => SetProperty(ref _transitionData, value);
        }

        public ObservableCollection<ChartItem> TransitionDataSummary
        {
            get => _transitionDataSummary;
            set => SetProperty(ref _transitionDataSummary, value);
        }

        public ObservableCollection<ChartItem> StudentsSummary
        {
            get => _studentsSummary;
            set => SetProperty(ref _studentsSummary, value);
        }

        /// <summary>
        /// Plain auto-property with no change notification; this class sets it on failure but never
        /// clears it, so a message from an earlier call stays.
        /// </summary>
        public string TransitionDataErrorMessage { get; set; }

        /// <summary>
        /// Starts with empty, non-null collections so bindings and Count checks work before any
        /// load.
        /// </summary>
        public ImportTransitionDataViewModel() : base(false)
        {
            ClearDataSource();
        }

        public void GetGalroLinTransitionData(string formId)
        {
            try
            {
                Task<(List<TransitionDataItem> data, SharedEnums.ApiStatus status, string message, Exception exception)> responses = Task.Run(() => ApiExtensions.Get<List<TransitionDataItem>>(Session.SchoolApiUrl, "transition_tool_questions", new {
                    form_id = formId
                }));

                // Reading Result blocks until the request finishes; a null payload is treated as a
                // server error, and the current collections are left untouched.
                if (responses.Result.data == null)
                {
                    TransitionDataErrorMessage = "Unexpected server error.";
                    Log.Event("Something went wrong with the API");
                    return;
                }

                AllTransitionData = responses.Result.data;
                // Active is converted with ToBoolean, so only items whose flag converts to true
                // are shown, while all items stay in AllTransitionData.
                TransitionData = AllTransitionData.Where(t => t.Active.ToBoolean()).ToObservableCollection();

                if (TransitionData.Count == 0)
                {
                    TransitionDataErrorMessage = "There is no active transition data. Please check the transition data page on A+ and try again.";
                } 
                else
                {
                    // One chart slice covers all active items, so it is always 100 percent; for
                    // example, 12 active items give Value 12 and Percentage 100.
                    TransitionDataSummary = new ObservableCollection<ChartItem>()
                    {
                        new ChartItem()
                        {
                            Label = "Transition data",
                            Value = TransitionData.Count,
                            Percentage = 100,
                            Color = SharedConstants.COLOR_CHART_GREEN
                        }
                    };
                }
            }
            catch (Exception e)
            {
                Log.Event("Cannot get transition data from Admissions+ server", e);
            }
        }

        public void ClearDataSource()
        {
            AllTransitionData = new List<TransitionDataItem>();
            TransitionData = new ObservableCollection<TransitionDataItem>();
            TransitionDataSummary = new ObservableCollection<ChartItem>();
            StudentsSummary = new ObservableCollection<ChartItem>();
        }

        public void ResetSummaryStatus()
        {
            TransitionDataSummary = new ObservableCollection<ChartItem>();
            StudentsSummary = new ObservableCollection<ChartItem>();
        }

        public void LoadStudents(string formId)
        {
            // totalPage starts at 1 so the first request runs; once the first page arrives it is
            // replaced by TotalPages, so TotalPages 3 makes the loop fetch pages 2 and 3. If page
            // 1 fails, totalPage stays 1 and the loop ends.
            var totalPage = 1;
            var students = new ObservableCollection<Student>();

            for (var i = 0; i < totalPage; i++)
            {
                Task<(Students data, SharedEnums.ApiStatus status, string message, Exception exception)> responses = Task.Run(() => ApiExtensions.Get<Students>(Session.SchoolApiUrl, "transition_tool_students", new
                {
                    form_id = formId,
                    per = Session.PaginationSize,
                    page = i + 1
                }));

                if (responses.Result.data == null)
                {
                    Log.Event("Something went wrong with the API");
                    continue;
                }

                // A payload without UpdatedStudents is skipped like a failed page, so pages that
                // do arrive are still kept.
                if (responses.Result.data?.UpdatedStudents == null)
                {
                    Log.Event("Something went wrong with the API - The system can not parse the data");
                    continue;
                }

                students = students.Concat(responses.Result.data.UpdatedStudents.ToObservableCollection()).ToObservableCollection();

                if (totalPage == 1)
                {
                    totalPage = responses.Result.data.TotalPages;
                }
            }

            // Counts the students actually received across all pages, not any server-side total.
            Session.TotalApiCount = students.Count;

            // Sorted by TransitionDataImportedOn, then ImportedOn, both ascending, then most
            // recently updated first.
            Students = students
                .OrderBy(s => s.TransitionDataImportedOn)
                .ThenBy(s => s.ImportedOn)
                .ThenByDescending(s => s.UpdatedAt)
                .ToObservableCollection();
        }
    }
}
