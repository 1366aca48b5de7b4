/*
 * Holds the students whose links were found invalid, ready for display with their SIMS photos. The
 * constructor works on the result of Clone rather than the passed collection. It loads photos for
 * all SimsPersonIds in one call and then attaches each photo by matching id.
 */
using GalroLin.Models.Sims;
using Common.Extensions;
using Common.ViewModels;
using SIMS.Processes;
using System.Collections.ObjectModel;
using System.Linq;

namespace GalroLin.ViewModels
{
    public class ReviewInvalidLinkedStudentsViewModel : BaseViewModel
    {
        private ObservableCollection<SimsMatchingPerson> _invalidLinkedStudents;

        public ObservableCollection<SimsMatchingPerson> InvalidLinkedStudents
        {
            get { return _invalidLinkedStudents; }
            set { SetProperty(ref _invalidLinkedStudents, value); }
        }

        public ReviewInvalidLinkedStudentsViewModel(ObservableCollection<SimsMatchingPerson> invalidLinkedStudents)
        {
            InvalidLinkedStudents = invalidLinkedStudents.Clone().ToObservableCollection();

            var simsPersonIds = InvalidLinkedStudents.Select(s => s.SimsPersonId).ToList();
            var simsPersonProcess = new SimsPersonProcess();
            var simsPhotos = simsPersonProcess.GetSimsPersonPhotos(simsPersonIds);

            foreach (var invalidLinkedStudent in InvalidLinkedStudents)
            {
                // A student with no photo carrying the same SimsPersonId gets a null Photo.
                invalidLinkedStudent.Photo = simsPhotos.FirstOrDefault(p => p.SimsPersonId == invalidLinkedStudent.SimsPersonId);
            }
        }
    }
}
