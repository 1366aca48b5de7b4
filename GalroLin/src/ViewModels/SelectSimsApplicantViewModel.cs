/*
 * Decides whether a SIMS person picked in the UI may be selected by asking the A+ server for a
 * student with the same SIMS person and application IDs. The answer always comes back as a Student
 * whose CanMatch and Error the caller reads. Failures and exceptions are also turned into such a
 * Student, so the method itself does not throw.
 */
using System;
using Common.ViewModels;
using System.Threading.Tasks;
using Common.Extensions;
using GalroLin.Models.App;
using GalroLin.Helpers;
using Student = GalroLin.Models.App.Student;
using GalroLin.Models.Sims;
using ListExtensions = Common.Extensions.ListExtensions;
using Common.Helpers;
using Common;
using Common.Shared;

namespace GalroLin.ViewModels
{
    public class SelectSimsApplicantViewModel : BaseViewModel
    {
        /// <summary>
        /// Find the matching A+ Applicant by SIMS Application ID and SIMS Person ID
        /// </summary>
        /// <param name="selectingSimsPerson">A selecting SIMS Person</param>
        /// <returns>A Student object whose CanMatch and Error tell whether the SIMS Person can be selected</returns>
        public Student FindGalroLinStudent(SimsMatchingPerson selectingSimsPerson)
        {
            try
            {
                // Sent as query parameters: the action name plus the person's SIMS person ID and
                // SIMS application ID.
                var queryParams = new
                {
                    action = "import_applications".ToLowerTrim(),
                    sims_person_id = selectingSimsPerson.SimsPersonId,
                    sims_application_id = selectingSimsPerson.SimsApplicationId
                };
                
                // .Result blocks until the GET completes; Item1 is the deserialized Student.
                var student = Task.Run(async () =>
                {
                    return await ApiExtensions.Get<Student>(Session.SchoolApiUrl, "student", queryParams);
                }).Result.Item1;

                // A null body yields a fresh Student with CanMatch false, the same shape the catch
                // block returns.
                if (student == null)
                {
                    Log.Event("Something went wrong with the API", SharedEnums.LogLevel.Error);
                    return new Student() { CanMatch = false, Error = "Cannot get student data from A+ server" };
                }

                // When the server returns error text, the person is treated as selectable:
                // CanMatch becomes true and the server's text is replaced with a fixed not-found
                // message.
                if (student.Error.IsNotNullOrWhiteSpace())
                {
                    Log.Event("Cannot find student", SharedEnums.LogLevel.Error);
                    student.CanMatch = true;
                    student.Error = "Cannot find student on A+ server.";
                    return student;
                }

                // A student returned without error text refuses the selection, with a message
                // naming the picked person.
                student.Error = $"Cannot select {selectingSimsPerson.FullName} as this person has already been linked to a different person";
                student.CanMatch = false;
                return student;
            }
            catch (Exception e)
            {
                Log.Event($"Cannot get student detail data from A+ server", e);
                return new Student() { CanMatch = false, Error = "Unexpected error while fetching student data from A+ server" };
            }
        }
    }
}
