/*
 * Lets a user correct a student's name, birthday and gender and sends the correction to the school
 * API. The collection passed to the constructor is the list being edited. UpdateStudentData finds
 * the edited item in it by GalroLinId, overwrites its fields, clears the invalid flags and then
 * posts the new values, waiting for the answer. ErrorMessage holds the reason for any false
 * result.
 */
using Common;
using Common.ViewModels;
using System.Collections.ObjectModel;
using Common.Helpers;
using System;
using Common.Extensions;
using Common.Shared;
using System.Linq;
using System.Threading.Tasks;
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;

namespace GalroLin.ViewModels
{
    public class InvalidStudentDataViewModel : BaseViewModel
    {
        private ObservableCollection<Student> _invalidDataStudents;

        public ObservableCollection<Student> InvalidDataStudents
        {
            get => _invalidDataStudents;
            set => SetProperty(ref _invalidDataStudents, value);
        }

        public InvalidStudentDataViewModel(ObservableCollection<Student> students)
        {
            InvalidDataStudents = students;
        }

        public bool UpdateStudentData(Student currentStudent, string forename, string surname, DateTime birthday, string gender)
        {
            ErrorMessage = string.Empty;

            var student = InvalidDataStudents.FirstOrDefault(s => s.GalroLinId == currentStudent.GalroLinId);
            if (student is null)
            {
                ErrorMessage = "Cannot find the student on the list";
                return false;
            }

            student.LegalForename = forename;
            student.LegalSurname = surname;
            student.Birthday = birthday;
            student.Gender = gender;
            student.IsInvalidForename = false;
            student.IsInvalidSurname = false;
            student.IsInvalidBirthday = false;
            student.IsInvalidGender = false;

            // The local item is changed and confirmed before the post, so when the post fails it
            // keeps the new values and stays confirmed; only the return value and ErrorMessage
            // report the failure.
            student.IsInvalidDataConfirmed = true;

            try
            {
                // Running the async post on the thread pool and then blocking on its result lets
                // the call complete even from a UI thread, whose context the continuation would
                // otherwise need.
                var result = Task.Run(async () => await ApiExtensions.Post<object>(Session.SchoolApiUrl,
                    "update_student_info", new
                    {
                        student.GalroLinId,
                        student.LegalForename,
                        student.LegalSurname,
                        student.Birthday,
                        student.Gender
                    })).GetAwaiter().GetResult();

                // Any status other than Success counts as a failure; its message and exception are
                // logged, while the user sees a generic retry message.
                if (result.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Update SIMS student essential data successfully");

                    return true;
                }

                ErrorMessage = $"Cannot update student data to A+ server.{Environment.NewLine}Please try again.";

                Log.Event($"Cannot update student data to A+ server: {result.message}", result.exception, SharedEnums.LogLevel.Error);

                return false;
            }
            catch (Exception exception)
            {
                // Catches exceptions from the post itself, which GetResult rethrows on this
                // thread.
                Log.Event("Cannot update student data to A+ server", exception, SharedEnums.LogLevel.Error);
                ErrorMessage = $"Unexpected error while exporting student data to A+ server.{Environment.NewLine}Please try again.";
                return false;
            }
        }
    }
}
