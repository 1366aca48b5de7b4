/*
 * Prepares the review of contacts that have several linked SIMS profiles. The constructor first
 * settles contacts with a single linked profile. It then collects the contacts that have two or
 * more linked profiles with not exactly one marked as main, loads their photos in one call and
 * exposes them as UnselectedContacts.
 */
using SIMS.Processes;
using System.Collections.ObjectModel;
using GalroLin.Helpers;
using GalroLin.Models.Sims;
using Common.Extensions;
using System.Linq;
using GalroLin.Models.App;

namespace GalroLin.ViewModels
{
    public class ReviewMainContactProfilesViewModel : ContactMatchingViewModel
    {
        public ObservableCollection<SimsMatchingPerson> MainProfileContacts { get; set; }

        private ObservableCollection<SimsMatchingPerson> _unselectedContacts;
        public ObservableCollection<SimsMatchingPerson> UnselectedContacts
        {
            get => _unselectedContacts;
            set => SetProperty(ref _unselectedContacts, value);
        }

        public ReviewMainContactProfilesViewModel(ObservableCollection<SimsMatchingPerson> mainProfileContacts)
        {
            foreach (var contact in mainProfileContacts)
            {
                // A single linked profile with no decision yet becomes the main profile and is
                // flagged as not yet sent back; one already set to true or false is left as it is.
                if (contact.LinkedContacts.Count == 1)
                {
                    if (contact.LinkedContacts.First().IsMainProfile is null)
                    {
                        contact.LinkedContacts.First().IsMainProfile = true;
                        contact.LinkedContacts.First().IsUpdatedToGalroLin = false;
                    }
                }
            }

            MainProfileContacts = mainProfileContacts;

            // These contacts still need a choice: three linked profiles with none or two marked as
            // main are included, while three with exactly one marked are not.
            var confirmedContactProfiles = mainProfileContacts
                .Where(c => c.LinkedContacts.IsNotEmpty() && c.LinkedContacts.Count >= 2 && c.LinkedContacts.Count(lc => lc.IsMainProfile.ToBoolean()) != 1)
                .ToObservableCollection();

            var simsPersonIds = confirmedContactProfiles.Select(s => s.SimsPersonId).ToList();
            var simsPersonPhoto = new SimsPersonProcess().GetSimsPersonPhotos(simsPersonIds);
            foreach (var contact in confirmedContactProfiles)
            {
                // A contact with no matching photo gets null.
                contact.Photo = simsPersonPhoto.FirstOrDefault(p => p.SimsPersonId == contact.SimsPersonId);
                foreach (var linkedContact in contact.LinkedContacts)
                {
                    linkedContact.IsUpdatedToGalroLin = false;
                }
            }

            UnselectedContacts = confirmedContactProfiles;
        }

    }
}
