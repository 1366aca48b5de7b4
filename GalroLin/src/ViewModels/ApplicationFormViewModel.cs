using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using GalroLin.Helpers;
using GalroLin.Models.App;
using Common;
using Common.Extensions;
using Common.Helpers;
using Common.ViewModels;
using Humanizer;
using static GalroLin.Helpers.Enums;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// Base of the pages' view models that work on one A+ application form: the school's active
    /// forms, loaded when the view model is built, and the students of the chosen form.
    /// </summary>
    public class ApplicationFormViewModel : BaseViewModel
    {
        private readonly bool _isTutorGroups;

        private ObservableCollection<ApplicationForm> _applicationForms;
        public ObservableCollection<ApplicationForm> ApplicationForms
        {
            get => _applicationForms;
            set => SetProperty(ref _applicationForms, value);
        }

        private ObservableCollection<Student> _students;
        public ObservableCollection<Student> Students
        {
            get => _students;
            set => SetProperty(ref _students, value);
        }

        /// <summary>
        /// isTutorGroups asks the server for the forms with their registration (tutor) groups.
        /// </summary>
        public ApplicationFormViewModel(bool isTutorGroups)
        {
            _isTutorGroups = isTutorGroups;
            Students = new ObservableCollection<Student>();
            ReloadApplicationForms();
        }

        /// <summary>
        /// Keeps the active forms that are not archived, in the server's order. A failed request
        /// leaves an empty list and the reason in ErrorMessage.
        /// </summary>
        public void ReloadApplicationForms()
        {
            var (data, _, message, exception) = Task.Run(() => Session.SchoolApiUrl.Get<ApplicationForms>("application_forms", new { tutor_groups = _isTutorGroups })).GetAwaiter().GetResult();

            if (data?.Forms == null)
            {
                Log.Event($"Cannot load application forms from A+ server: {message}", exception);
                ErrorMessage = message;
                ApplicationForms = new ObservableCollection<ApplicationForm>();
                return;
            }

            ApplicationForms = data.Forms.Where(f => f.IsActive && !f.IsArchived).ToObservableCollection();
        }

        /// <summary>
        /// Marks the form at formIndex as the selected one and returns it; an index outside the
        /// list, such as -1 for a cleared selection, selects nothing and returns null.
        /// </summary>
        public ApplicationForm UpdateApplicationForm(int formIndex)
        {
            foreach (var form in ApplicationForms)
            {
                form.IsSelected = false;
            }

            var selectedForm = ApplicationForms.ElementAtOrDefault(formIndex);
            if (selectedForm != null)
            {
                selectedForm.IsSelected = true;
            }

            return selectedForm;
        }

        /// <summary>
        /// The A+ id of the form at formIndex; empty when the index is outside the list.
        /// </summary>
        public string GetApplicationFormId(int formIndex)
        {
            return ApplicationForms.ElementAtOrDefault(formIndex)?.GalroLinId ?? string.Empty;
        }

        public ApplicationForm GetApplicationForm(string formId)
        {
            return ApplicationForms.FirstOrDefault(f => f.GalroLinId == formId);
        }

        /// <summary>
        /// Fetches every page of the form's students for the job, one request at a time. A failed
        /// page is logged and skipped. totalStudents, when known, gives the loading percentage.
        /// </summary>
        public void LoadStudents(ApplicationForm form, StudentApiCategory category, int totalStudents = 0)
        {
            var students = new ObservableCollection<Student>();
            var totalPages = 1;

            // The page count is only known from the first reply, so the loop widens once it has it.
            for (var page = 1; page <= totalPages; page++)
            {
                var queryParams = new
                {
                    formId = form?.GalroLinId,
                    category = category.ToString().Underscore(),
                    per = Session.PaginationSize,
                    page
                };
                var (data, _, message, exception) = Task.Run(() => Session.SchoolApiUrl.Get<Students>("students", queryParams)).GetAwaiter().GetResult();

                if (data?.UpdatedStudents == null)
                {
                    Log.Event($"Cannot load page {page} of the students from A+ server: {message}", exception);
                    ErrorMessage = message;
                    continue;
                }

                students = students.Concat(data.UpdatedStudents).ToObservableCollection();

                if (totalStudents > 0)
                {
                    LoadingHelpers.UpdatePercentage(Math.Min(1, students.Count * 1d / totalStudents));
                }

                if (totalPages == 1)
                {
                    totalPages = data.TotalPages;
                }
            }

            Session.TotalApiCount = students.Count;
            Students = students;
        }
    }
}
