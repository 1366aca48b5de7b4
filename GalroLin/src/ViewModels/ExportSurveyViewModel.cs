/*
 * Sends a three-answer survey, together with the signed-in user's name and email from Session, to
 * the school API and reports success as a bool; Options holds the five answer labels a view can
 * offer.
 */
using GalroLin.Helpers;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Controls;
using static GalroLin.Models.Sims.SimsIds;

namespace GalroLin.ViewModels
{
    public class ExportSurveyViewModel : BaseViewModel
    {
        public bool Submit(string understandProcess, string selectContact, string feedback) 
        {
            try
            {
                Log.Event("Submit a survey to Hubspot");

                var bodyData = new
                {
                    first_name = Session.UserName,
                    last_name = Session.UserName,
                    email = Session.UserEmail,
                    understand_process = understandProcess,
                    select_contact_value = selectContact,
                    feedback = feedback
                };

                // Runs the POST on the thread pool and blocks until it ends;
                // GetAwaiter().GetResult() rethrows the first fault itself rather than an
                // AggregateException, and the catch below turns any fault into false.
                var responses = Task.Run(() => ApiExtensions.Post<object>(Session.SchoolApiUrl, "contact_export_steps_update_feedback", bodyData)).GetAwaiter().GetResult();

                if (responses.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Submit a survey to Hubspot successfully");
                    return true;
                }

                // Reached for any status other than Success; the server message and exception are
                // logged and the caller gets false.
                Log.Event($"Submit a survey to Hubspot failed: {responses.message}", responses.exception);
                return false;
            }
            catch (Exception e)
            {
                Log.Event("Could not submit a survey to Hubspot", e);
                return false;
            }
        }

        public List<string> Options { get; set; } = new List<string>()
        {
            "Very Easy",
            "Easy",
            "Neither Easy nor Difficult",
            "Difficult",
            "Very Difficult"
        };
    }
}
