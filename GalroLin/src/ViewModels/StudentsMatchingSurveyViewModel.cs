/*
 * Posts a three-answer students-matching survey to the school's server and supplies the answer
 * lists that its form offers. Submit blocks until the post returns and reports true only for a
 * Success status. A failed status and a thrown exception are both logged and give false, so a
 * caller never has to catch anything.
 */
using GalroLin.Helpers;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using Humanizer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using static GalroLin.Helpers.Enums;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// Sends students-matching feedback from the signed-in staff member to the survey.
    /// </summary>
    public class StudentsMatchingSurveyViewModel : BaseViewModel
    {
        public bool Submit(string understandProcess, string decideOption, string feedback)
        {
            try
            {
                Log.Event("Submit a students matching survey to Hubspot");

                var bodyData = new
                {
                    first_name = Session.UserName,
                    last_name = Session.UserName,
                    email = Session.UserEmail,
                    understand_process = understandProcess,
                    decide_option = decideOption,
                    feedback
                };

                // The post runs through Task.Run and this thread blocks on it, so the wait does
                // not hold the caller's synchronization context that the post's continuations may
                // need.
                var responses = Task.Run(() => ApiExtensions.Post<object>(Session.SchoolApiUrl, "student_matching_steps_update_feedback", bodyData)).GetAwaiter().GetResult();

                // Only Success counts. Any other status falls through to the failure log, which
                // records the response's message and exception.
                if (responses.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Submit a students matching survey to Hubspot successfully");
                    return true;
                }

                Log.Event($"Submit a students matching survey to Hubspot failed: {responses.message}", responses.exception);
                return false;
            }
            catch (Exception e)
            {
                Log.Event("Could not submit a students matching survey to Hubspot", e);
                return false;
            }
        }

        /// <summary>
        /// There are five answers, ordered from easiest to most difficult, and the chosen string is
        /// sent as understand_process.
        /// </summary>
        public List<string> UnderstandProcessOptions { get; set; } = new List<string>()
        {
            "Very Easy",
            "Easy",
            "Neither Easy nor Difficult",
            "Difficult",
            "Very Difficult"
        };

        /// <summary>
        /// The choices the students matching step offers for a student, as the user reads them.
        /// </summary>
        public List<string> DecideOptions { get; set; } = Enum.GetValues<StudentsMatchingOptions>()
            .Where(o => o != StudentsMatchingOptions.None && o != StudentsMatchingOptions.Unlink)
            .Select(o => o.Humanize())
            .ToList();
    }
}
