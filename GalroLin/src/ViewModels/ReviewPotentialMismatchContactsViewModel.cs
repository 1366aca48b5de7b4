/*
 * Holds the contacts flagged as possible mismatches, with SIMS photos attached in the constructor
 * through one batch lookup matched by SimsPersonId. It can also ask the A+ server to reset data
 * for contacts that end up unlinked. That reset reports its outcome only through the returned bool
 * and the log, and unlike the contact matching view model it sets no ErrorMessage.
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
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using SIMS.Processes;

namespace GalroLin.ViewModels
{
    public class ReviewPotentialMismatchContactsViewModel : ApplicationFormViewModel
    {
        private ObservableCollection<SimsMatchingPerson> _mismatchingContacts;

        public ObservableCollection<SimsMatchingPerson> MismatchingContacts
        {
            get { return _mismatchingContacts; }
            set { SetProperty(ref _mismatchingContacts, value); }
        }

        public ReviewPotentialMismatchContactsViewModel(List<SimsMatchingPerson> mismatchingContacts) : base(false)
        {
            MismatchingContacts = mismatchingContacts.Clone().ToObservableCollection();

            var simsPersonIds = MismatchingContacts.Select(s => s.SimsPersonId).ToList();
            var simsPersonProcess = new SimsPersonProcess();
            var simsPhotos = simsPersonProcess.GetSimsPersonPhotos(simsPersonIds);

            foreach (var mismatchingContact in MismatchingContacts)
            {
                // A contact with no photo carrying the same SimsPersonId gets a null Photo.
                mismatchingContact.Photo = simsPhotos.FirstOrDefault(p => p.SimsPersonId == mismatchingContact.SimsPersonId);
            }
        }

        /// <summary>
        /// Reset A+ data of Unlinked Contacts
        /// </summary>
        /// <param name="unlinkedContacts">List of unlinked contacts to reset their A+ data</param>
        public bool ResetUnlinkedContactInfo(List<Parent> unlinkedContacts)
        {
            try
            {
                // Null contacts and blank ids are dropped and duplicates removed, so [A, null, "
                // ", A] sends just [A]; an empty input still triggers a POST with an empty array.
                var ids = unlinkedContacts.Select(c => c?.GalroLinId).Where(id => id.IsNotNullOrWhiteSpace()).Distinct().ToArray();
                Log.Event($"Reset important SIMS information of contacts: {string.Join(", ", ids)}");

                var bodyData = new { data = ids };

                // GetAwaiter().GetResult() blocks until the reply but rethrows the original
                // exception rather than an AggregateException, and the catch below handles it.
                var task = Task.Run(async () =>
                {
                    return await ApiExtensions.Post<object>(Session.SchoolApiUrl, "reset_contact_info", bodyData);
                }).GetAwaiter().GetResult();

                // Only an explicit Success status counts; any other status is logged with the
                // server's message and exception, and false is returned.
                if (task.status == SharedEnums.ApiStatus.Success)
                {
                    Log.Event("Reset unlinked contacts successfully");
                    return true;
                }

                Log.Event($"Reset unlinked contacts failed: {task.message}", task.exception);
                return false;
            }
            catch (Exception e)
            {
                Log.Event("Could not reset unlinked contacts", e);
                return false;
            }
        }
    }
}
