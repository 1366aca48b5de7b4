/*
 * CohabitAddress holds one address split into parts, an optional SimsAddressId and a Match flag.
 * Only Match notifies when set; the address parts are plain auto-properties.
 * MatchingAddress.SimsAddress builds on this class.
 */
using Common.Models;

namespace GalroLin.Models.App
{
    public class CohabitAddress : BaseModelWithId
    {
        #region Admissions+ Properties

        /// <summary>
        /// Nullable, so null stands for an address without a SimsAddressId value.
        /// </summary>
        public int? SimsAddressId { get; set; }
        public string Postcode { get; set; }
        public string Street { get; set; }
        public string Apartment { get; set; }
        public string HouseName { get; set; }
        public string HouseNumber { get; set; }
        public string PostTown { get; set; }
        public string District { get; set; }
        public string County { get; set; }
        public string Country { get; set; }

        private bool _match;

        public bool Match
        {
            get { return _match; }
            set
            {
                _match = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }
}
