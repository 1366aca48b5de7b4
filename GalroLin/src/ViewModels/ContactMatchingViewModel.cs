/*
 * Matches one applicant against SIMS candidates and exchanges the result with the A+ server. The
 * constructor ranks the candidate list straight away. CheckLinkedContacts then fetches the
 * contacts already linked to the applicant and stores them on it, and UpdateSimsContactData posts
 * the chosen SIMS IDs back. Both server methods first clear ErrorMessage and block until the POST
 * finishes. They return false with a user-facing ErrorMessage when the response body is null or
 * anything throws.
 */
using GalroLin.Helpers;
using GalroLin.Models.App;
using GalroLin.Models.Sims;
using Common;
using Common.Extensions;
using Common.Shared;
using Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// View model for <see cref="ContactMatchingView"/>
    /// </summary>
    public class ContactMatchingViewModel : BaseViewModel
    {
        /// <summary>
        /// Parameterless constructor sets no matching data; only the other constructor ranks
        /// candidates.
        /// </summary>
        protected ContactMatchingViewModel() { }

        public ContactMatchingViewModel(SimsMatchingPerson matchingContact)
        {
            UpdateMatchingOptionData(matchingContact);
        }

        /// <summary>
        /// Updates the matching option's data. Based on the matching option and search process like BestMatch, SecondMatch, ThirdMatch
        /// </summary>
        /// <param name="matchingContact"></param>
        public void UpdateMatchingOptionData(SimsMatchingPerson matchingContact)
        {
            // Rank comes from list position: the first three candidates become best, second and
            // third matches and are also stored in the matching slots on the parent, while later
            // entries get no option. With a list of two, the third slot keeps whatever it held
            // before, because nothing here clears it.
            foreach (var matchingPerson in matchingContact.MatchingContacts)
            {
                // IndexOf searches from the start for each item, so a candidate that appears twice
                // gets the rank of its first occurrence both times.
                switch (matchingContact.MatchingContacts.IndexOf(matchingPerson))
                {
                    case 0:
                        matchingPerson.ContactsMatchingOption = Enums.ContactsMatchingOptions.BestMatch;
                        matchingContact.BestMatchSimsPerson = matchingPerson;
                        break;
                    case 1:
                        matchingPerson.ContactsMatchingOption = Enums.ContactsMatchingOptions.SecondPotentialMatch;
                        matchingContact.SecondPotentialSimsPerson = matchingPerson;
                        break;
                    case 2:
                        matchingPerson.ContactsMatchingOption = Enums.ContactsMatchingOptions.ThirdPotentialMatch;
                        matchingContact.ThirdPotentialSimsPerson = matchingPerson;
                        break;
                }
            }
        }

        /// <summary>
        /// Check if applicant has linked to another contact on A+ server
        /// </summary>
        /// <param name="matchingContact">Select contact to check</param>
        /// <returns><c>true</c> if the linked contacts were fetched, <c>false</c> if not</returns>
        public bool CheckLinkedContacts(SimsMatchingPerson matchingContact)
        {
            // Cleared up front so that a message from an earlier failed call is not left showing
            // after a success.
            ErrorMessage = string.Empty;
            // The request is built from a single-element list, so the response loop below can only
            // ever update this one applicant.
            var applicants = new List<SimsMatchingPerson>() { matchingContact };
            var linkedRequests = new List<SimsLinkedContactRequest>();

            try
            {
                //Converting to request body model
                linkedRequests.AddRange(applicants.Select(matchingPerson => new SimsLinkedContactRequest
                {
                    UniqueId = matchingPerson.UniqueId,
                    SimsContactId = matchingPerson.SimsPersonId
                }));
                // A person without a SIMS ID is dropped here, but the POST below still goes out
                // with an empty records list.
                linkedRequests = linkedRequests.Where(c => c.SimsContactId != null).ToList();

                var bodyData = new { records = linkedRequests };

                //Get linked students from server
                var linkedContacts = Task.Run(async () =>
                {
                    return await ApiExtensions.Post<List<SimsLinkedContactResponse>>(Session.SchoolApiUrl, "check_linked_contacts", bodyData);
                }).Result.Item1;

                if (linkedContacts == null)
                {
                    Log.Event("Something went wrong with the API", SharedEnums.LogLevel.Error);
                    ErrorMessage = $"Cannot get contact data from A+ server.{Environment.NewLine}Please try again.";
                    return false;
                }

                //Update data to each matching option
                foreach (var simsLinkedContact in linkedContacts)
                {
                    // Response entries are matched back by UniqueId; an entry with an unknown id
                    // is skipped, and the method still returns true.
                    var studentIndex = applicants.FirstOrDefault(c => c.UniqueId == simsLinkedContact.UniqueId);

                    if (studentIndex != null)
                    {
                        foreach (Parent parent in simsLinkedContact.LinkedContacts)
                        {
                            // Each linked parent's single Telephone is derived from its Telephones
                            // collection before the list replaces the applicant's LinkedContacts.
                            parent.Telephone = parent.Telephones.ToTelephone();
                        }
                        studentIndex.LinkedContacts = simsLinkedContact.LinkedContacts;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Event($"Cannot get contact detail data from A+ server", e);
                ErrorMessage = $"Unexpected error while fetching contact data from A+ server.{Environment.NewLine}Please try again.";
                return false;
            }
        }

        /// <summary>
        /// Method to update SIMS ID of contact(s) to A+ server after matching
        /// </summary>
        /// <param name="linkedContacts">A list of linked contact(s)</param>
        public bool UpdateSimsContactData(List<Parent> linkedContacts)
        {
            ErrorMessage = string.Empty;
            try
            {
                var records = new List<SimsIds.Record>();
                foreach (var contact in linkedContacts)
                {
                    // Contacts already flagged as updated are skipped, so a repeat call does not
                    // resend them; if every contact is flagged, an empty Records list is still
                    // posted.
                    if (contact.IsUpdatedToGalroLin.ToBoolean()) continue;

                    records.Add(new SimsIds.Record()
                    {
                        GalroLinId = contact.GalroLinId,
                        SimsId = contact.SimsContactId.ToString(),
                        Type = Enums.UpdateSimsIdType.Parent.ToString(),
                        IsMainProfile = contact.IsMainProfile
                    });
                }
                var bodyData = new SimsIds
                {
                    Records = records,
                };

                // The full request body is written to the debug log before sending.
                Log.Debug($"Sync SimsIds back to Admissions+: {Newtonsoft.Json.JsonConvert.SerializeObject(bodyData)}");

                var updatedSimsContactsResponse = Task.Run(async () =>
                {
                    return await ApiExtensions.Post<SimsIds.Response>(Session.SchoolApiUrl, "update_sims_id", bodyData);
                }).Result.Item1;

                // Only a null response counts as failure; the content of a non-null response is
                // not inspected.
                if (updatedSimsContactsResponse == null)
                {
                    Log.Event("Something went wrong with the API", SharedEnums.LogLevel.Error);
                    ErrorMessage = $"Cannot sync SIMS data back to A+ server.{Environment.NewLine}Please try again.";
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                Log.Event($"Cannot update contact data to A+ server", e);
                ErrorMessage = $"Unexpected error while updating contact data to A+ server.{Environment.NewLine}Please try again.";
                return false;
            }
        }
    }
}
