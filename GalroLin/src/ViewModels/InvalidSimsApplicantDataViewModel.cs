/*
 * Holds the applicants rejected during import so that a user can supply corrected SIMS group
 * values. The constructor splits ImportApplicationsViewModel's list once, by ImportType, into
 * existing students and existing applications, and items of any other type appear in neither list.
 * Each update method finds its item by GalroLinId, stores the chosen values, clears the matching
 * invalid flags and marks the data as confirmed, all without contacting a server.
 */
using Common.ViewModels;
using System.Collections.ObjectModel;
using Common.Helpers;
using Common.Extensions;
using Common.Shared;
using System.Linq;
using GalroLin.Models.App;
using GalroLin.Models.Sims;

namespace GalroLin.ViewModels
{
    public class InvalidSimsApplicantDataViewModel : BaseViewModel
    {
        /// <summary>
        /// The two lists below are filtered from this object only in the constructor, so later
        /// changes to its InvalidSimsApplicants are not reflected in them.
        /// </summary>
        public ImportApplicationsViewModel ImportApplicationsViewModel;

        private ObservableCollection<GalroLin.Models.App.Student> _invalidSimsStudents;

        public ObservableCollection<GalroLin.Models.App.Student> InvalidSimsStudents
        {
            get => _invalidSimsStudents;
            set => SetProperty(ref _invalidSimsStudents, value);
        }

        private ObservableCollection<GalroLin.Models.App.Student> _invalidSimsApplications;

        public ObservableCollection<GalroLin.Models.App.Student> InvalidSimsApplications
        {
            get => _invalidSimsApplications;
            set => SetProperty(ref _invalidSimsApplications, value);
        }


        public InvalidSimsApplicantDataViewModel(ImportApplicationsViewModel importApplicationsViewModel)
        {
            ImportApplicationsViewModel = importApplicationsViewModel;
            InvalidSimsStudents = ImportApplicationsViewModel.InvalidSimsApplicants
                .Where(s => s.ImportType == Helpers.Enums.ImportType.ExistingStudents).ToObservableCollection();
            InvalidSimsApplications = ImportApplicationsViewModel.InvalidSimsApplicants
                .Where(s => s.ImportType == Helpers.Enums.ImportType.ExistingApplications).ToObservableCollection();
        }

        /// <summary>
        /// Returns false with ErrorMessage set when no list item has the same GalroLinId.
        /// ErrorMessage is cleared first, so a message from an earlier call does not linger after a
        /// success.
        /// </summary>
        public bool UpdateSimsStudentData(Student currentStudent,
            string yearGroup, string yearTaughtIn)
        {
            ErrorMessage = string.Empty;

            // The student is matched by GalroLinId, so the object changed is the one in the list,
            // which may differ from the one passed in.
            var student = InvalidSimsStudents.FirstOrDefault(s => s.GalroLinId == currentStudent.GalroLinId);
            if (student is null)
            {
                ErrorMessage = "Cannot find the student on the list";
                return false;
            }

            // The values are stored exactly as given, with no validation in this method.
            student.AssignedYearGroup = yearGroup;
            student.AssignedYearTaughtIn = yearTaughtIn;
            student.IsInvalidYearGroup = false;
            student.IsInvalidYearTaughtIn = false;

            student.IsInvalidDataConfirmed = true;
            
            return true;
        }

        /// <summary>
        /// Searches only InvalidSimsApplications, so an item from the students list yields false.
        /// Three values are updated together with their three flags.
        /// </summary>
        public bool UpdateSimsApplicationData(Student currentStudent,
            string intakeGroup, string admissionGroup, string yearTaughtIn)
        {
            ErrorMessage = string.Empty;

            var student = InvalidSimsApplications.FirstOrDefault(s => s.GalroLinId == currentStudent.GalroLinId);
            if (student is null)
            {
                ErrorMessage = "Cannot find the application on the list";
                return false;
            }

            student.AssignedIntakeGroup = intakeGroup;
            student.AssignedAdmissionGroup = admissionGroup;
            student.AssignedYearTaughtIn = yearTaughtIn;
            student.IsInvalidIntakeGroup = false;
            student.IsInvalidAdmissionGroup = false;
            student.IsInvalidYearTaughtIn = false;

            student.IsInvalidDataConfirmed = true;

            return true;
        }
    }
}
