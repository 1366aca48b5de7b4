/*
 * CohabitPerson groups a SIMS.Entities Cohabitee with its addresses, linked people and the people
 * it was generated from. It also carries enrolment status, a batch number and the current address
 * text. All members are plain auto-properties, so nothing here notifies on change.
 */
using System.Collections.Generic;
using SIMS.Entities;
using Common.Models;

namespace GalroLin.Models.App
{
    public class CohabitPerson : BaseModel
    {
        #region Admissions+ Properties

        public SIMS.Entities.Cohabitee Cohabitee { get; set; }
        public List<CohabitAddress> Addresses { get; set; }
        public List<LinkedPerson> LinkedPeople { get; set; }
        public string EnrolmentStatus { get; set; }
        public int Batch { get; set; }
        public string CurrentSimsAddress { get; set; }
        public List<GeneratedFromPerson> GeneratedFromPeople { get; set; }

        #endregion
    }
}
