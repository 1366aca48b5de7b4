/*
 * Holds the students flagged as possible mismatches for review, with their SIMS photos. The
 * constructor works on the result of Clone rather than the passed list. It fetches photos for all
 * SimsPersonIds in one call and attaches each photo by matching id.
 */
using GalroLin.Models.Sims;
using Common.Extensions;
using SIMS.Processes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalroLin.ViewModels
{
    public class ReviewPotentialMismatchStudentsViewModel : ApplicationFormViewModel
    {
        private ObservableCollection<SimsMatchingPerson> _mismatchingStudents;

        public ObservableCollection<SimsMatchingPerson> MismatchingStudents
        {
            get { return _mismatchingStudents; }
            set { SetProperty(ref _mismatchingStudents, value); }
        }

        public ReviewPotentialMismatchStudentsViewModel(List<SimsMatchingPerson> mismatchingStudents) : base(false)
        {
            MismatchingStudents = mismatchingStudents.Clone().ToObservableCollection();

            var simsPersonIds = MismatchingStudents.Select(s => s.SimsPersonId).ToList();
            var simsPersonProcess = new SimsPersonProcess();
            var simsPhotos = simsPersonProcess.GetSimsPersonPhotos(simsPersonIds);

            foreach (var mismatchingStudent in MismatchingStudents)
            {
                // A student with no photo carrying the same SimsPersonId gets a null Photo.
                mismatchingStudent.Photo = simsPhotos.FirstOrDefault(p => p.SimsPersonId == mismatchingStudent.SimsPersonId);
            }
        }
    }
}
