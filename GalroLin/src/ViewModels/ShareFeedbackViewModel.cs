/*
 * Posts a feedback rating to the school's server at the share_feedback endpoint and turns every
 * outcome into a bool: true only for a Success status, and false for any other status or any
 * exception, with each case logged.
 */
using GalroLin.Helpers;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using System;
using System.Threading.Tasks;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// Sends the signed-in staff member's rating of the app, with the referral wording shown to
    /// them, to A+.
    /// </summary>
    public class ShareFeedbackViewModel : BaseViewModel
    {
        public bool ShareFeedback(int score, string message, string referral)
        {
            try
            {
                Log.Event($"Sharing feedback with score {score}");

                var bodyData = new
                {
                    first_name = Session.UserName,
                    last_name = Session.UserName,
                    email = Session.UserEmail,
                    score,
                    message,
                    referral
                };

                // This waits synchronously on the post. Running it through Task.Run keeps its
                // continuations off the caller's synchronization context, so a UI thread blocked
                // here does not stop them from finishing.
                var responses = Task.Run(() => ApiExtensions.Post<object>(Session.SchoolApiUrl, "share_feedback", bodyData)).GetAwaiter().GetResult();

                if (responses.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Shared feedback successfully");
                    return true;
                }

                Log.Event($"Sharing feedback failed: {responses.message}", responses.exception);
                return false;
            }
            catch (Exception e)
            {
                Log.Event("Could not share feedback", e);
                return false;
            }
        }
    }
}
