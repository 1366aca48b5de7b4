/*
 * Maps a JSON payload whose "agencies" array holds agency records with snake_case keys. Each
 * Agency carries SIMS identifiers, a name, a telephone list and an address split into separate
 * parts, from apartment to country.
 */
using System.Collections.Generic;
using GalroLin.Models.Sims;
using Common.Models;
using Newtonsoft.Json;

namespace GalroLin.Models.App
{
    public class AgencyData
    {
        [JsonProperty("agencies")]
        public List<Agency> Agencies { get; set; }

        public class Agency : BaseModel
        {
            [JsonProperty("sims_agency_id")] 
            public string SimsAgencyId { get; set; }

            /// <summary>
            /// Nullable, unlike the string SimsAgencyId, so a missing or null "sims_address_id"
            /// leaves it null rather than 0.
            /// </summary>
            [JsonProperty("sims_address_id")] 
            public int? SimsAddressId { get; set; }

            [JsonProperty("name")] 
            public string Name { get; set; }

            /// <summary>
            /// Each entry is a SimsTelephone, whose PersonId and ApplicationId are ignored by
            /// Json.NET, so only location, device, flags, number and note travel with the agency.
            /// </summary>
            [JsonProperty("telephones")]
            public List<SimsTelephone> Telephones { get; set; }

            [JsonProperty("postcode")]
            public string Postcode { get; set; }

            [JsonProperty("apartment")]
            public string Apartment { get; set; }

            [JsonProperty("house_name")]
            public string HouseName { get; set; }

            [JsonProperty("house_number")]
            public string HouseNumber { get; set; }

            [JsonProperty("street")]
            public string Street { get; set; }

            [JsonProperty("post_town")]
            public string PostTown { get; set; }

            [JsonProperty("town")]
            public string Town { get; set; }

            [JsonProperty("county")]
            public string County { get; set; }

            [JsonProperty("country")]
            public string Country { get; set; }

            [JsonProperty("district")]
            public string District { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }
        }
    }
}
