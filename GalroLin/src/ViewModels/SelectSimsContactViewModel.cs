using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Common.Extensions;
using Common.ViewModels;
using GalroLin.Models.Sims;

namespace GalroLin.ViewModels
{
    /// <summary>
    /// The SIMS contacts offered for a manual match. The rows are the caller's own objects, so
    /// that its selection can be found in them; the scores of the current contact's candidates are
    /// copied onto them for the matching score column and cleared again by ResetMatchingData.
    /// </summary>
    public class SelectSimsContactViewModel : BaseViewModel
    {
        private ObservableCollection<SimsMatchingPerson> _simsContacts;
        public ObservableCollection<SimsMatchingPerson> SimsContacts
        {
            get => _simsContacts;
            set => SetProperty(ref _simsContacts, value);
        }

        /// <summary>
        /// With a current contact, its scored candidates are matched to the rows by SIMS person id
        /// and the rows are listed best score first; without one the rows keep their order.
        /// </summary>
        public SelectSimsContactViewModel(SimsMatchingPerson currentContact, List<SimsMatchingPerson> simsContacts)
        {
            if (currentContact?.MatchingContacts == null)
            {
                SimsContacts = simsContacts.ToObservableCollection();
                return;
            }

            foreach (var simsContact in simsContacts)
            {
                var candidate = currentContact.MatchingContacts.FirstOrDefault(c => c.SimsPersonId == simsContact.SimsPersonId);
                if (candidate == null)
                {
                    continue;
                }

                simsContact.MatchingScore = candidate.MatchingScore;
                simsContact.MatchingPercentage = candidate.MatchingPercentage;
                simsContact.MatchingColor = candidate.MatchingColor;
                simsContact.MatchingGridLength = candidate.MatchingGridLength;
                simsContact.MatchingGridLengthRemaining = candidate.MatchingGridLengthRemaining;
            }

            SimsContacts = simsContacts.OrderByDescending(c => c.MatchingScore).ToObservableCollection();
        }

        /// <summary>
        /// Clears the scores copied onto the rows, so the next contact's dialog starts from none.
        /// </summary>
        public void ResetMatchingData()
        {
            foreach (var simsContact in SimsContacts)
            {
                simsContact.MatchingScore = 0;
                simsContact.MatchingPercentage = 0;
                simsContact.MatchingColor = null;
                simsContact.MatchingGridLength = default;
                simsContact.MatchingGridLengthRemaining = default;
            }
        }
    }
}
